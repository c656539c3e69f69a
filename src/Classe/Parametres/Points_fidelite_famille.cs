/*
 * Represents rows of Points_fidelite_famille, each pairing an integer Pff_fam with a decimal
 * Pff_points, and caches every row in a static list. RecupererListeStatic reloads the table only
 * when forced or when the cache is null or empty; otherwise it returns the list it already holds.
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
    public class Points_fidelite_famille
    {
        //champs de la base

        public int Pff_fam { get; set; }
        public decimal Pff_points { get; set; }

        public static List<Points_fidelite_famille>? Liste_Points_fidelite_famille_static { get; set; }


        #region (A3 static)
        public static async Task<List<Points_fidelite_famille>?> RecupererListeStatic(bool force, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                // force short-circuits the other tests. With force false, a table that returned no
                // rows is queried again on every call, because an empty cache looks unloaded.
                if (force == true || Liste_Points_fidelite_famille_static == null || Liste_Points_fidelite_famille_static.Count() == 0)
                {
                    var sql = $"select * from Points_fidelite_famille";
                    var data = await dataService.QueryAsync<Points_fidelite_famille>(sql, new { });
                    if (data != null)
                    { Liste_Points_fidelite_famille_static = data.ToList(); }
                    else
                    { Liste_Points_fidelite_famille_static = null; }
                }
                return Liste_Points_fidelite_famille_static;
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
