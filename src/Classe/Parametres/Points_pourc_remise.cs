/*
 * Represents rows of Points_pourc_remise as integer pairs Ppr_points and Ppr_pourc_remise. They
 * are cached for the process in a static list, which RecupererListeStatic fills on first use, on a
 * forced reload, or whenever the cached list is empty.
 */
using BraleZo.Siteweb.Services;
using ClosedXML.Excel;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Data;
using System.Net.Http.Headers;
using static System.Net.WebRequestMethods;

namespace BraleZo.Siteweb.Classe.Parametres
{
    public class Points_pourc_remise
    {
        //champs de la base

        public int Ppr_points { get; set; }
        public int Ppr_pourc_remise { get; set; }

        public static List<Points_pourc_remise>? Liste_Points_pourc_remise_static { get; set; }


        #region (A3 static)
        public static async Task<List<Points_pourc_remise>?> RecupererListeStatic(bool force, IDataService dataService, IDialogService dialogService)
        {
            try
            {
                if (force == true || Liste_Points_pourc_remise_static == null || Liste_Points_pourc_remise_static.Count() == 0)
                {
                    // There is no order by clause, so the cached list keeps whatever row order the
                    // database returns, and code that needs the pairs sorted has to sort them
                    // itself.
                    var sql = $"select * from Points_pourc_remise";
                    var data = await dataService.QueryAsync<Points_pourc_remise>(sql, new { });
                    if (data != null)
                    { Liste_Points_pourc_remise_static = data.ToList(); }
                    else
                    { Liste_Points_pourc_remise_static = null; }
                }
                return Liste_Points_pourc_remise_static;
            }
            catch (Exception e)
            {
                // Errors reach the user as a dialog and the caller as null, while the previous
                // cache stays in place.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true, false);
                return null;
            }
        }
    }
    #endregion
}
