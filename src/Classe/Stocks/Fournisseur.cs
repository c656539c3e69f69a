/*
 * Represents a supplier row joined with its person record, and keeps a shared static cache of all
 * suppliers. RecupererFournisseursStatic queries the supplier/person join only when forced or when
 * the cache is null or empty. It stores the result in the static list and then returns either the
 * whole list or a filtered copy. Query failures are shown in an error dialog and become a null
 * result.
 */
using BraleZo.Siteweb.Services;
using System.Runtime.CompilerServices;

#region snippet_Modele
namespace BraleZo.Siteweb.Classe.Stocks
{
    public class Fournisseur
    {

        public int Fourn_id { get; set; }
        public int Fourn_poste { get; set; }

        public int Fourn_echeance { get; set; }
        public string? Fourn_mode_regl { get; set; }
        public string? Fourn_actif { get; set; }
        public int Pers_id { get; set; }
        public string? Pers_nom { get; set; }
        public string? Pers_prenom { get; set; }
        public string? Pers_civ { get; set; }
        public string? Pers_tel { get; set; }
        public string? Pers_gsm { get; set; }

        public string? Pers_fax { get; set; }

        public string? Pers_email { get; set; }
        public string? Pers_adr1 { get; set; }
        public string? Pers_adr2 { get; set; }
        public int? Pers_cpost { get; set; }
        public string? Pers_BDIS { get; set; }


        public string? Nom_fourn
        {
            // Trim drops the separator when one part is missing: nom "A" with a null prénom gives
            // "A " and then "A".
            get { return (Pers_nom + " " + Pers_prenom).Trim(); }
        }
        /// <summary>
        /// Static, so one cache is shared by every caller in the process until a forced reload
        /// replaces it.
        /// </summary>
        public static List<Fournisseur>? Liste_fournisseurs_static { get; set; }


        public static async Task<List<Fournisseur>?> RecupererFournisseursStatic(bool force, bool actif_uniqt, IDataService dataService, MudBlazor.IDialogService dialogService, CancellationToken m_cancellationToken)
        {

            try
            {
                // An empty cached list counts as not loaded, so an empty supplier table is queried
                // again on each call.
                if (force == true || Liste_fournisseurs_static == null || Liste_fournisseurs_static.Count() == 0)
                {
                    string sSQL = "select f.*,p.*   from fournisseur as f  join personne  as p on pers_id=fourn_pers  order by  pers_nom,pers_prenom asc";

                    var flist = await dataService.QueryAsync<Fournisseur>(sSQL, m_cancellationToken, new { });
                    if (flist != null)
                    {
                        // The full list is cached and the active filter is applied on return, so
                        // each call gets the suppliers its flag asks for; null counts as active,
                        // only "N" excludes.
                        Liste_fournisseurs_static = flist.ToList();
                    }
                    else return null;
                }
                if (actif_uniqt == true)
                    return Liste_fournisseurs_static?.Where(x => x.Fourn_actif == null || x.Fourn_actif != "N").ToList();
                // With no filter, the cached list instance itself is returned, so a caller that
                // modifies it changes the cache.
                return Liste_fournisseurs_static;
            }
            catch (Exception ex)
            {
                // Callers get null both here and when the query yields null, and only this path
                // shows a dialog.
                await BraleZo.Siteweb.Services.ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true);
                return null;
            }
        }



    }








}
#endregion
