/*
 * Represents rows of Seuil_ajout_points as integer pairs Sap_seuil and Sap_points and caches them,
 * sorted, in a static list. RecupererListeStatic queries the table only when forced or when the
 * cache is null or empty.
 */
using BraleZo.Siteweb.Services;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.JSInterop;
using MudBlazor;
using System.Net.Http.Headers;
using static System.Net.WebRequestMethods;

namespace BraleZo.Siteweb.Classe.Parametres
{
    public class Seuil_ajout_points
    {
        //champs de la base

        public int Sap_seuil { get; set; }
        public int Sap_points { get; set; }

        public static List<Seuil_ajout_points>? Liste_Seuil_ajout_points_static { get; set; }


        #region (A3 static)
        public static async Task<List<Seuil_ajout_points>?> RecupererListeStatic(bool force, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                if (force == true || Liste_Seuil_ajout_points_static == null || Liste_Seuil_ajout_points_static.Count() == 0)
                {
                    // Sorted ascending on sap_seuil, so the cached list runs from the lowest
                    // threshold up. For example, rows 200, 50 and 100 are held as 50, 100, 200.
                    var sql = $"select * from Seuil_ajout_points order by sap_seuil asc";
                    var data = await dataService.QueryAsync<Seuil_ajout_points>(sql, new { });
                    if (data != null)
                    { Liste_Seuil_ajout_points_static = data.ToList(); }
                    else
                    { Liste_Seuil_ajout_points_static = null; }
                }
                return Liste_Seuil_ajout_points_static;
            }
            catch (Exception e)
            {
                // A failed query shows a dialog and returns null without touching the cache.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true, false);
                return null;
            }
        }
    }
    #endregion
}
