/*
 * Maps the param_points_fidele table to objects, one property per column, and caches all its rows
 * in a static list for the whole process. RecupererListeStatic rereads the table when force is
 * true or the cache is null or empty, and returns the cached list otherwise. On failure it shows
 * the error in a dialog and returns null.
 */
using BraleZo.Siteweb.Services;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Data;
using System.Net.Http.Headers;
using static System.Net.WebRequestMethods;

namespace BraleZo.Siteweb.Classe.Parametres
{
    public class Param_points_fidele
    {
        //champs de la base
        public int Ppf_ajout_points_creation { get; set; }
        public string? Ppf_double_point_mardi { get; set; }
        public int? Ppf_min_points_remise { get; set; }
        public decimal? Ppf_1point_egal_euro { get; set; }
        public int? Ppf_pourc_remise_max { get; set; }
        public int? Ppf_remise_sup_solde { get; set; }
        public int? Ppf_art_activation_carte { get; set; }
        public int? Ppf_delai_peremption_points_mois { get; set; }
        public int? Ppf_delai_peremption_bon_jours { get; set; }
        public int? Ppf_alerte_fin_points_jours { get; set; }
        public string? Ppf_bon_pour_reduction { get; set; }
        public string? Ppf_libelle_point { get; set; }
        public int? Ppf_points_util_apres_jours { get; set; }
        public string? Ppf_points_si_sup_montant { get; set; }
        public int Ppf_id { get; set; }
        public string? Ppf_raz_date_1ere_vente { get; set; }
        public int? Ppf_famille_cadeau { get; set; }

        /// <summary>
        /// Shared cache filled by RecupererListeStatic. Callers get this same list instance, so a
        /// change made through one caller is seen by all until a forced reload replaces the list.
        /// </summary>
        public static List<Param_points_fidele>? Liste_param_points_fidel_static { get; set; }

        #region (A3 static)
        public static async Task<List<Param_points_fidele>?> RecupererListeStatic(bool force, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                // An empty list counts as not loaded, so when the table has no rows every call
                // queries the database again.
                if (force == true || Liste_param_points_fidel_static == null || Liste_param_points_fidel_static.Count() == 0)
                {
                    var sql = $"select * from param_points_fidele";
                    var data = await dataService.QueryAsync<Param_points_fidele>(sql, new { });
                    if (data != null)
                    { Liste_param_points_fidel_static = data.ToList(); }
                    else
                    { Liste_param_points_fidel_static = null; }
                }
                return Liste_param_points_fidel_static;
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true, false);
                return null;
            }
        }
    }
    #endregion
}
