/*
 * Holds rows of the Famille_points table and keeps the whole table in a static list shared by
 * every caller in the process. RecupererListeStatic queries the database only when forced to
 * reload or when that list is null or empty; otherwise it returns the list unchanged.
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
    public class Famille_points
    {
        //champs de la base

        public int Fp_famille { get; set; }

        public static List<Famille_points>? Liste_Famille_points_static { get; set; }


        #region (A3 static)
        public static async Task<List<Famille_points>?> RecupererListeStatic(bool force, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                if (force == true || Liste_Famille_points_static == null || Liste_Famille_points_static.Count() == 0)
                {
                    var sql = $"select * from Famille_points";
                    var data = await dataService.QueryAsync<Famille_points>(sql, new { });
                    if (data != null)
                    { Liste_Famille_points_static = data.ToList(); }
                    else
                    { Liste_Famille_points_static = null; }
                }
                return Liste_Famille_points_static;
            }
            catch (Exception e)
            {
                // On error the cached list is left as it was, but the caller receives null.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true, false);
                return null;
            }
        }
    }
    #endregion
}
