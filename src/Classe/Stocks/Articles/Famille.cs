/*
 * Maps a product family row and keeps the whole famille table, ordered by label, in a static list
 * shared by every caller in the process. RecupererFamillesStatic queries the database only when
 * forced or when that list is null or empty; otherwise it returns the list already held.
 */
using MudBlazor;
using BraleZo.Siteweb.Services;

namespace BraleZo.Siteweb.Classe.Stocks.Articles
{
    public class Famille
    {
        /// <summary> la ou les familles disponibles
        /// 
        /// </summary>
        public static List<Famille>? Liste_familles_static  { get; set; } = null;
        public int Fam_id { get; set; }
        public string? Fam_libelle { get; set; }
        public int? Fam_groupe { get; set; }
        public int? Fam_poste_produit { get; set; }
        public int? Fam_poste_charge { get; set; }
        public string? Fam_stat { get; set; }
        public string? Fam_compte_societe { get; set; }
        public decimal? Fam_majoration_pourc { get; set; }
        public decimal? Fam_majoration_unitaire { get; set; }
        public decimal? Fam_commission_vendeur { get; set; }
        public int? Fam_remise_caisse { get; set; }
        public decimal Fam_commission_pet { get; set; }
        public string? Fam_releve_pet { get; set; }
        public string? Fam_remise_possible { get; set; }
        public string? Fam_actif { get; set; }
        public int? Fam_tva_defaut { get; set; }


        #region requetes SQL
        public static async Task<List<Famille>?> RecupererFamillesStatic(bool force, IDataService dataService, IDialogService dialogService, CancellationToken cancellationToken = default)
        {

            try
            {
                //charge les familles
                if (force || Liste_familles_static == null || Liste_familles_static.Count() == 0)
                {
                    string req = "select * from famille " +
                        "  order by fam_libelle";

                    IEnumerable<Famille>? result = await dataService.QueryAsync<Famille>(req, cancellationToken);

                    // A null or empty result returns null without touching the cache, so after a
                    // forced reload that finds nothing, the previous list is still held.
                    if (result != null && result.Count() > 0)
                        Liste_familles_static = result.ToList();
                    else return null;
                }

                // Callers receive the cached list itself, so changes they make are seen by
                // everyone.
                return Liste_familles_static;
            }
            catch (Exception ex)
            {

                //affichage de l'erreur
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
                // Errors leave the cache as it was and return null.
                return null;
            }
        }
        #endregion
    }
}
