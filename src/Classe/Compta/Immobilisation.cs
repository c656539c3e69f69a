/*
 * Maps a fixed-asset row joined with its plan_comptable account. The class loads the assets of one
 * exercice or, when none is given, the assets with no exercice. Valeur_residuelle derives the
 * remaining value from the stored amounts each time it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BraleZo.Siteweb.Interfaces;
using MudBlazor;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe;

namespace BraleZo.Siteweb.Classe.Compta;
public class Immobilisation
{
    public string Immo_code { get; set; }
    public string Immo_libelle_immo { get; set; }
    public int? Immo_famille { get; set; }
    public DateTime Immo_date_acquis { get; set; }
    public decimal Immo_valeur_achat_ttc { get; set; }
    public decimal Immo_valeur_a_amortir { get; set; }
    public decimal Immo_valeur_fiscale { get; set; }
    public string Immo_type_amort { get; set; } // 'L' ou 'D'
    public int Immo_duree { get; set; }
    public decimal Immo_amorti { get; set; }
    public decimal Immo_dern_dot { get; set; }
    public int Immo_imputation { get; set; }
    public string Pc_intitule { get; set; }
    public int Immo_taux_tva { get; set; }
    public int? Immo_fournisseur { get; set; }

    public string? Immo_code_ana { get; set; }
    public string? Immo_reference { get; set; }
    public DateTime? Immo_date_cession { get; set; }
    public decimal? Immo_valeur_cession_ht { get; set; }

    public int? Immo_exo_cpt { get; set; }
 
    private decimal? valeur_residuelle { get; set; }
    /// <summary>
    /// The getter recomputes on every read as Immo_valeur_a_amortir - Immo_amorti - Immo_dern_dot.
    /// For example, 10000 - 6000 - 2000 = 2000. A value passed to the setter is therefore replaced
    /// at the next read.
    /// </summary>
    public decimal? Valeur_residuelle { get { valeur_residuelle = this.Immo_valeur_a_amortir - this.Immo_amorti - this.Immo_dern_dot;  return valeur_residuelle; } set { valeur_residuelle = value; } }


    /// <summary>
    /// recupere la liste des immos en bd
    /// </summary>
    /// <returns></returns>
    public static async Task<List<Immobilisation>?> RecupererImmosExo(int? exo, IDataService dataService, IDialogService dialogService)
    {

        try
        {
            // Code pour tout récupérer les immos sur la base de donnée
            string st = "select * from immobilisation  join plan_comptable on pc_poste=immo_imputation  where  (immo_exo_cpt is null )   order by  immo_imputation,immo_date_acquis asc";
            if (exo != null)
            {
                st = "select * from immobilisation  join plan_comptable on pc_poste=immo_imputation  where  (immo_exo_cpt=@exo)   order by  immo_imputation,immo_date_acquis asc";
            }
            // exo is passed even for the null case, where the query has no placeholder that uses
            // it.
            var param_g = new
            {
               exo=exo
            };
            IEnumerable<Immobilisation>? result = await dataService.QueryAsync<Immobilisation>(st, param_g);

            if (result != null)
            {
                return result.ToList();
            }

            return null;

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            return null;
        }
    }
}
