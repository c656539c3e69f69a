/*
 * Reads cash registers (caisse) and their sub-registers (sous_caisse) from the database through
 * IDataService, each static method running one fixed SQL query and mapping the rows onto these
 * classes. A register's state comes from two columns: a non-null Cais_date_cloture marks it
 * closed, an open one with cais_arrete equal to 'O' belongs to the Roses set, and an open one with
 * a null cais_arrete is the current day's register. Every method catches any exception, shows its
 * full text through ClassErreur.AfficheErreur and returns null, so callers must read null as a
 * failure the user has already seen.
 */
using BraleZo.Siteweb.Services;
using MudBlazor;
using System.ComponentModel.DataAnnotations;

namespace BraleZo.Siteweb.Classe.Caisses;
#nullable enable

/// <summary>
/// Classe des caisses général
/// </summary>
public class Caisse
{
    public int Cais_id { set; get; }
    public DateTime Cais_fin { set; get; }
    /// <summary>
    /// Compared with 'O' and with null in the SQL filters; these two cases split the open registers
    /// between RecupererCaissesRoses and RecupererCaisseJour.
    /// </summary>
    public string? Cais_arrete { set; get; }
    /// <summary>
    /// Null while the register is open; every query that separates closed registers from open ones
    /// tests this column.
    /// </summary>
    public DateTime? Cais_date_cloture { set; get; }
    public int? Cais_util_clot { set; get; }

    /// <summary>
    /// Returns every register with the highest id first.
    /// </summary>
    public static async Task<List<Caisse>?> RecupererCaissesToutes(IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = @"select * from caisse    order by cais_id desc";
            var Table_sql = await dataService.QueryAsync<Caisse>(sql, null);
            return Table_sql.ToList();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }
    /// <summary>
    /// Returns only closed registers, highest id first; these are the registers whose sub-registers
    /// RecupererSousCaissesCloturees returns.
    /// </summary>
    public static async Task<List<Caisse>?> RecupererCaissesCloturees(IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = @"select * from caisse  where Cais_date_cloture is not null   order by cais_id desc";
            var Table_sql = await dataService.QueryAsync<Caisse>(sql, null);
            return Table_sql.ToList();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }

    /// <summary>
    /// Returns open registers whose cais_arrete is 'O', lowest id first; the same condition is
    /// repeated in the subquery of Sous_caisse.RecupererSousCaissesRoses, so a change here must be
    /// mirrored there.
    /// </summary>
    public static async Task<List<Caisse>?> RecupererCaissesRoses(IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = @"select * from caisse where Cais_date_cloture is null and cais_arrete='O'   order by cais_id asc";
            var Table_sql = await dataService.QueryAsync<Caisse>(sql, null);
            return Table_sql.ToList();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }
    /// <summary>
    /// Takes the lowest-id register that is neither closed nor marked in cais_arrete; if several
    /// match, the others are ignored, and if none match it returns null, which callers cannot tell
    /// apart from a reported error.
    /// </summary>
    public static async Task<Caisse?> RecupererCaisseJour(IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = @"select * from caisse where Cais_date_cloture is null and cais_arrete is null   order by cais_id asc";
            var Table_sql = await dataService.QueryAsync<Caisse>(sql, null);

            return Table_sql.ToList().FirstOrDefault();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }

    /// <summary>
    /// The id is passed as a query parameter; an unknown id yields null without any dialog.
    /// </summary>
    public static async Task<Caisse?> RecupererCaisseId(int id, IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = "select * from caisse where cais_id=@id ";
            var Table_sql = await dataService.QueryAsync<Caisse>(sql, new { id });

            return Table_sql.ToList().FirstOrDefault();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }
}

/// <summary>
/// Classe des sous_caisses de journal de caisse
/// </summary>
public class Sous_caisse
{
    public int Sc_caisse { set; get; }
    public int Sc_id { set; get; }
    public int Sc_util { set; get; }
    public string Util_login { set; get; }
    public DateTime Sc_hdeb { set; get; }
    public string? Sc_libelle { set; get; }
    public int? Sc_num_impression { set; get; }
    public string? Sc_controle { set; get; }
    public string? Sc_majo { set; get; }
    public decimal? Sc_fond { set; get; }

    public decimal Sc_difference { set; get; }

    /// <summary>
    /// Returns the sub-registers of one register in id order; the left join with utilisateur keeps
    /// a sub-register even when no user matches sc_util, leaving the user columns null.
    /// </summary>
    public static async Task<List<Sous_caisse>?> RecupererSousCaissesCaisse(int caisse, IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = @"select * from sous_caisse left join utilisateur on util_id=sc_util where sc_caisse=@caisse   order by sc_id asc";
            var Table_sql = await dataService.QueryAsync<Sous_caisse>(sql, new { caisse });
            return Table_sql.ToList();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }
    /// <summary>
    /// Overload for a single sub-register: First() throws when no row matches, so a missing pair
    /// shows an error dialog and returns null, unlike RecupererCaisseId, which returns null
    /// silently.
    /// </summary>
    public static async Task<Sous_caisse?> RecupererSousCaissesCaisse(int caisse,int sous_caisse, IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = @"select * from sous_caisse left join utilisateur on util_id=sc_util where sc_caisse=@caisse and sc_id=@id   order by sc_id asc";
            var Table_sql = await dataService.QueryAsync<Sous_caisse>(sql, new { caisse, id=sous_caisse });
            return Table_sql.First();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }

    public static async Task<List<Sous_caisse>?> RecupererSousCaissesToutes(IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = @"select * from sous_caisse left join utilisateur on util_id=sc_util    order by sc_id asc";
            var Table_sql = await dataService.QueryAsync<Sous_caisse>(sql, null);
            return Table_sql.ToList();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }

    /// <summary>
    /// Filters through the same open-and-'O' condition as Caisse.RecupererCaissesRoses, so the two
    /// methods return matching sets of registers and sub-registers.
    /// </summary>
    public static async Task<List<Sous_caisse>?> RecupererSousCaissesRoses(IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = @"select * from sous_caisse left join utilisateur on util_id=sc_util   where sc_caisse in (select cais_id  from caisse where Cais_date_cloture is null and cais_arrete='O')   order by sc_id asc";
            var Table_sql = await dataService.QueryAsync<Sous_caisse>(sql, null);
            return Table_sql.ToList();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }

    /// <summary>
    /// Returns sub-registers whose register has a non-null Cais_date_cloture; unlike
    /// Caisse.RecupererCaissesCloturees, the rows come in ascending sc_id order.
    /// </summary>
    public static async Task<List<Sous_caisse>?> RecupererSousCaissesCloturees(IDataService dataService, IDialogService dialogService)
    {
        try
        {
            string sql = @"select * from sous_caisse left join utilisateur on util_id=sc_util   where sc_caisse in (select cais_id  from caisse where Cais_date_cloture is not null)   order by sc_id asc";
            var Table_sql = await dataService.QueryAsync<Sous_caisse>(sql, null);
            return Table_sql.ToList();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString(), false, true, false);
            return null;
        }
    }
}
