/*
 * Reads every elem_lot row into a shared static list and returns it, querying again only when
 * forced or when the list is null or empty; a null query result empties the cache, and any
 * exception shows an error and returns null.
 */
using BraleZo.Siteweb.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Classe.Stocks.Articles
{
    public class Elem_lot
    {
        public Int32 El_lot { get; set; }
        public Int32 El_art { get; set; }
        public Decimal El_qte { get; set; }
        public Nullable<Decimal> El_prix_ttc { get; set; }
        public Int32 El_famille { get; set; }
        public String El_affiche_tiket { get; set; }
        /// <summary>
        /// Shared cache returned to every caller without copying.
        /// </summary>
        public static List<Elem_lot> List_elem_lot_static { get; set; }
        public static async Task<List<Elem_lot>> RecupererElemLotStatic(bool force, IDataService dataService, global::MudBlazor.IDialogService dialogService)
        {
            try
            {
                if (force == true || List_elem_lot_static == null || List_elem_lot_static.Count() == 0)
                {

                   


                    String requete = "select * from elem_lot";


                    var liste2 = await dataService.QueryAsync<Elem_lot>(requete, new
                    {

                    });
                    var liste = liste2;
                    if (liste != null)
                    {
                        
                        
                        List_elem_lot_static = liste.ToList();


                    }
                    else
                    {
                        // Clearing the cache here makes the next call query again even when force
                        // is false.
                        List_elem_lot_static = null;
                    }


                }
                return List_elem_lot_static;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
    }
}
