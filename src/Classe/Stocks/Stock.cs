/*
 * Represents a row of the stock table (id, label, display order) and offers two ways to load them,
 * both sorted by stk_ordre and then label. RecupererStocks queries on every call and leaves the
 * cache untouched. RecupererStocksStatic fills the shared static Liste_stocks_static and reuses it
 * unless a reload is forced or the cache is null or empty. Both show exceptions in an error dialog
 * and return null.
 */
using Dapper;
using BraleZo.Siteweb.Services;

namespace BraleZo.Siteweb.Classe.Stocks
{
    public class Stock
    {
        public int Stk_id { get; set; }

        public string Stk_libelle { get; set; }
        public int Stk_ordre { get; set; }


        public static List<Stock>? Liste_stocks_static { get; set; }

        public static async Task<List<Stock>?> RecupererStocks(
          IDataService dataService, MudBlazor.IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {


                string sSQL = "select * from stock  order by  stk_ordre,stk_libelle asc";
                var flist = await dataService.QueryAsync<Stock>(sSQL, m_cancellationToken, new { });
                // A null query result returns null without any dialog.
                if (flist != null)
                    return flist.ToList();
                else return null;
            }
            catch (Exception ex)
            {
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true);
                return null;
            }
        }
        public static async Task<List<Stock>?> RecupererStocksStatic(
        bool forcer_chargt, IDataService dataService, MudBlazor.IDialogService dialogService, CancellationToken m_cancellationToken)
        {
            try
            {
                // As with suppliers, an empty cache is treated as unloaded and triggers a new
                // query.
                if (forcer_chargt == true || Liste_stocks_static == null || Liste_stocks_static.Count() == 0)
                {
                    string sSQL = "select * from stock  order by  stk_ordre,stk_libelle asc";
                    var flist = await dataService.QueryAsync<Stock>(sSQL, m_cancellationToken, new { });
                    if (flist != null)
                    {
                        Liste_stocks_static = flist.ToList();
                        // The cached instance itself is returned, so callers share and can alter
                        // it.
                        return Liste_stocks_static;
                    }
                    else return null;
                }
                return Liste_stocks_static;
            }
            catch (Exception ex)
            {
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true);
                return null;
            }
        }



    }



}
