/*
 * Loads VAT rates from the tva table and converts amounts between tax-exclusive and tax-inclusive
 * values. RecupererTva always queries the database. RecupererTvaStatic keeps the rates in the
 * static Liste_tva_static, which every caller shares, and reloads it only when forced or when the
 * cache is null or empty. On any exception these methods show the error text through
 * ClassErreur.AfficheErreur and return null.
 */
using BraleZo.Siteweb.Services;
using MudBlazor;

namespace BraleZo.Siteweb.Classe.Compta;

public class Tva
{
    public int Tva_id { set; get; }
    public decimal Tva_taux { set; get; }
    public string Tva_libelle { set; get; }
    public string Tva_code_decl { set; get; }
    /// <summary>
    /// Filled by RecupererTvaStatic; because it is static and publicly settable, every caller
    /// shares the same list and can replace it.
    /// </summary>
    static public List<Tva> Liste_tva_static { set; get; }
    static public async Task<List<Tva>?> RecupererTva(IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = @"select * from tva  order by  tva_id asc";
            var Table_sql = await dataService.QueryAsync<Tva>(sql, new { });
            if (Table_sql != null)
            {
                return Table_sql.ToList();
            }
            else
            {
                return null;
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }



    /// <summary>
    /// retourne la liste des TVA statiques
    /// si elle n'existe pas, on la recupere depuis bdd
    /// </summary>
    /// <param name=""></param>
    /// <returns></returns>
    static public async Task<List<Tva>?> RecupererTvaStatic(bool force, IDataService dataService, IDialogService dialogService)
    {
        try
        {
            // A cached empty list counts as missing, so an empty table is queried again on every
            // call.
            if (force || Liste_tva_static == null || Liste_tva_static.Count() == 0)
            {
                string sql = @"select * from tva  order by  tva_id asc";
                var Table_sql = await dataService.QueryAsync<Tva>(sql, new { });
                if (Table_sql != null)
                {
                    Liste_tva_static = Table_sql.ToList();
                }
                else
                {
                    return null;
                }
            }

            return Liste_tva_static; 
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }

    /// <summary>
    /// En fonction de la tva, retourne le montant ttc depuis le montant HT
    /// </summary>
    /// <param name="montantHT"></param>
    /// <param name="tva"></param>
    /// <returns></returns>
    public static async Task<decimal?> CalculerTTCdepuisHT(decimal montantHT, Tva tva, IDialogService dialogService)
    {
        decimal? montantTTC = null;
        try
        {

            montantTTC = montantHT;
            // A rate of zero or below, or a label containing "np" in any letter case, leaves the
            // amount unchanged; a null Tva_libelle throws here and ends in the error dialog and a
            // null result.
            if (tva.Tva_taux > 0 && !tva.Tva_libelle.ToLower().Contains("np"))
            {
                // Rounded to cents with halves away from zero: 100 at a rate of 20 gives 120.00,
                // and 10 at 5.5 gives 10.55.
                montantTTC = Math.Round(montantHT * (1 + tva.Tva_taux / 100), 2, MidpointRounding.AwayFromZero);
            }

            return montantTTC;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }


    /// <summary>
    /// En fonction de la tva, retourne le montant ht depuis le montant ttc
    /// </summary>
    /// <param name="montantTTC"></param>
    /// <param name="tva"></param>
    /// <returns></returns>
    public static async Task<decimal?> CalculerHTdepuisTTC(decimal montantTTC, Tva tva, IDialogService dialogService)
    {
        decimal? montantHT = null;
        try
        {
            montantHT = montantTTC;
            if (tva.Tva_taux > 0 && !tva.Tva_libelle.ToLower().Contains("np"))
            {
                // Divides by the same factor and rounds the same way, so 120 at 20 gives 100.00
                // and 10.55 at 5.5 gives 10.00.
                montantHT = Math.Round(montantTTC / (1 + tva.Tva_taux / 100), 2, MidpointRounding.AwayFromZero);
            }
            return montantHT;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }
}
