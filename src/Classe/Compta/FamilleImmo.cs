/*
 * Maps a famille_immo row: an asset family with its depreciation type, a duration in years and
 * months, and an imputation account number. The class also loads every family sorted by that
 * account number.
 */
using System;
using BraleZo.Siteweb.Interfaces;
using MudBlazor;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe;

namespace BraleZo.Siteweb.Classe.Compta
{
    public class FamilleImmo
    {
        public int Fam_immo_id { get; set; }
        public string Fam_immo_libelle_immo { get; set; }
        public string Fam_immo_type_amort { get; set; } // 'L' ou 'D'
        public int Fam_immo_duree_an { get; set; }
        public int Fam_immo_duree_mois { get; set; }
        public int Fam_immo_imputation { get; set; }

        /// <summary>
        /// recupere la liste des familles en bd
        /// </summary>
        /// <returns></returns>
        public static async Task<List<FamilleImmo>?> RecupererListeFamilleImmo(IDataService dataService, IDialogService dialogService)
        {

            try
            {
                // Code pour tout récupérer les familles sur la base de donnée
                string st = "select * from famille_immo   order by fam_immo_imputation";
                // The query has no placeholders, so an empty parameter object is passed.
                var param_g = new
                {
                };
                IEnumerable<FamilleImmo>? result = await dataService.QueryAsync<FamilleImmo>(st, param_g);

                if (result != null)
                {
                    List<FamilleImmo> liste_g = result.ToList();
                    return liste_g;
                }

                // Both a null result here and a caught exception end as null. Only the exception
                // case shows a dialog, so callers cannot tell the two apart.
                return null;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
                return null;
            }
        }
    }
}
