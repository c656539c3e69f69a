/*
 * Models guides and their numbered lines, and keeps every guide in a static list shared across the
 * process. Loading runs two whole-table queries and attaches lines to guides in memory. Saves and
 * deletes run inside the data service's transaction. After a commit, each of them forces a reload
 * so the shared list matches the database again.
 */
using System.Threading;
using System.Text.Json;
using MudBlazor;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe.Divers;

namespace BraleZo.Siteweb.Classe.Compta;

/// <summary>
/// One elem_guide row. Eg_guide matches the owning GuideSaisie.Gs_id, and Eg_num_ligne orders the
/// line within that guide. EnregistrerGuide writes every field back as it stands, nulls included.
/// </summary>
public class ElemGuideSaisie
{
    public int Eg_guide { get; set; }
    public int Eg_num_ligne { get; set; }
    public string? Eg_journal { get; set; }
    public string? Eg_cpt_code { get; set; }
    public int? Eg_cpt_val { get; set; }
    public string? Eg_lib_code { get; set; }
    public int? Eg_lib_lig { get; set; }
    public string? Eg_lib_val { get; set; }
    public string? Eg_ref_code { get; set; }
    public int? Eg_ref_lig { get; set; }
    public string? Eg_ref_val { get; set; }
    public string? Eg_mt_cod { get; set; }
    public string? Eg_mt_regle { get; set; }
    public decimal? Eg_mt_val { get; set; }
    public string? Eg_deb_cred { get; set; }
    public int? Eg_cli_val { get; set; }
}

public class GuideSaisie
{
    public int Gs_id { get; set; }
    public string Gs_libelle { get; set; }
    public int Gs_periode { get; set; }
    public int Gs_rappel { get; set; }
    public int Gs_jour { get; set; }
    public int Gs_ordre { get; set; }
    public List<ElemGuideSaisie>? Liste_elem { get; set; }

    /// <summary>
    /// Shared by all callers in the process and replaced only by RecupererListeGuidesStatic. It is
    /// null before the first load and after a load whose guide query returned null.
    /// </summary>
    public static List<GuideSaisie> Liste_GuideSaisie_static { get; set; }

    /// <summary>
    /// Copies by a JSON round trip, so Liste_elem receives new element objects and edits on the
    /// copy leave the shared list untouched. The static list is not serialized because it is not an
    /// instance property.
    /// </summary>
    public GuideSaisie CopieProfonde()
    {
        string jsoncopie = JsonSerializer.Serialize(this, (JsonSerializerOptions?)null);
        GuideSaisie? result = JsonSerializer.Deserialize<GuideSaisie>(jsoncopie, (JsonSerializerOptions?)null);
        return result;
    }

    /// <summary>
    /// With force false, the database is queried only when the shared list is null or empty.
    /// Otherwise the cached list is returned as is. Every save and delete passes true.
    /// </summary>
    public static async Task<List<GuideSaisie>?> RecupererListeGuidesStatic(bool force, IDataService dataService, IDialogService dialogService)
    {
        try
        {
            // récupération des guides sur la base de donnée
            if (force || Liste_GuideSaisie_static == null || Liste_GuideSaisie_static.Count == 0)
            {
                string st = "select * from guide_saisie  order by  gs_ordre,gs_libelle";
                IEnumerable<GuideSaisie>? result = await dataService.QueryAsync<GuideSaisie>(st);

                // récup des elements des guides
                st = "select * from elem_guide  order by eg_guide,eg_num_ligne";
                // All lines of all guides are fetched in one query and split per guide below, so a
                // load always costs two queries whatever the number of guides.
                IEnumerable<ElemGuideSaisie>? res2 = await dataService.QueryAsync<ElemGuideSaisie>(st);

                if (result != null)
                {
                    List<GuideSaisie> liste_g = result.ToList();

                    // mettre ces eléments dans les guides correspondants
                    foreach (var gu in liste_g)
                    {
                        // A guide with no matching lines gets an empty list, not null.
                        gu.Liste_elem = res2
                                        .Where(x => x.Eg_guide == gu.Gs_id)
                                        .OrderBy(x => x.Eg_num_ligne)
                                        .ToList();
                    }
                    Liste_GuideSaisie_static = liste_g;
                }
                else
                {
                    Liste_GuideSaisie_static = null;
                }
            }

            // This returns the shared list itself, not a copy, so changing it changes what every
            // later reader sees. Use CopieProfonde to edit a guide in isolation.
            return Liste_GuideSaisie_static;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            return null;
        }
    }

    /// <summary>
    /// Only the guide_saisie row is deleted here, inside a transaction. On success the shared list
    /// is reloaded and true is returned. On failure the transaction is rolled back, a dialog is
    /// shown and false is returned.
    /// </summary>
    public static async Task<bool> Supprimer(int m_guide_id, IDataService dataService, IDialogService dialogService)
    {
        try
        {
            var params_g = new Dictionary<string, object?>
            {
                ["id"] = m_guide_id,
            };

            await dataService.BeginTransactionAsync();

            // suppression du guide saisie
            string st = "delete from guide_saisie where gs_id=@id";
            await dataService.ExecuteAsync(st, params_g, dataService.m_currentTransaction);

            // Confirmer la transaction
            dataService.CommitTransaction();
            // forcer la relecture du liste statique
            await RecupererListeGuidesStatic(true, dataService, dialogService);

            // Reached after the commit. The forced reload above shows its own dialog on error and
            // does not change this result.
            return true;
        }
        catch (Exception ex)
        {
            // Undoes the delete when either the execute or the commit threw.
            dataService.RollbackTransaction();
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            return false;
        }
    }

    /// <summary>
    /// A Gs_id of 0 marks a new guide, and its id becomes max(gs_id) + 1. For example, stored ids 1
    /// and 4 give 5. Only gs_libelle and gs_ordre are written, so Gs_periode, Gs_rappel and Gs_jour
    /// are not saved. The guide's whole line set is replaced: all existing lines are deleted, then
    /// each element of Liste_elem is inserted.
    /// </summary>
    public static async Task<bool> EnregistrerGuide(GuideSaisie guide, IDataService dataService, IDialogService dialogService, CancellationToken token)
    {
        try
        {
            int i_id = guide.Gs_id;
            string st = "update guide_saisie set  gs_libelle=@lib,gs_ordre=@ordre where gs_id=@id ";
            // recupérer le max de guide_saisie pour insert ou maj
            if (i_id == 0)
            {
                // The CASE turns the null max of an empty table into 0, so the first guide gets id
                // 1.
                st = "select case when max(gs_id) is null then 0 else max(gs_id) end from guide_saisie";
                IEnumerable<int>? result2 = await dataService.QueryAsync<int>(st, token);
                i_id = result2.First() + 1;
                st = "insert into guide_saisie (gs_id,gs_libelle,gs_ordre) values (@id,@lib,@ordre)  ";
            }

            string stdel = "delete from elem_guide where eg_guide=@id";
            // One parameter dictionary serves all three statements. The header uses id, lib and
            // ordre, and an ordre of zero or less is sent as null. The delete uses id. The line
            // insert reuses id plus the eg_ keys, which start as null and are overwritten for each
            // line.
            string stelem = "insert into elem_guide (eg_guide,eg_num_ligne,eg_journal,eg_cpt_code,eg_cpt_val,eg_lib_code,eg_lib_lig,eg_lib_val,eg_ref_code,eg_ref_lig,eg_ref_val,eg_mt_cod,eg_mt_regle,eg_mt_val,eg_deb_cred,eg_cli_val) " +
                " values  (@id,@eg_num_ligne,@eg_journal,@eg_cpt_code,@eg_cpt_val,@eg_lib_code,@eg_lib_lig,@eg_lib_val,@eg_ref_code,@eg_ref_lig,@eg_ref_val,@eg_mt_cod,@eg_mt_regle,@eg_mt_val,@eg_deb_cred,@eg_cli_val) ";

            // params id modif ou ajout
            var params_g = new Dictionary<string, object?>
            {
                ["id"] = i_id,
                ["lib"] = guide.Gs_libelle,
                ["ordre"] = guide.Gs_ordre > 0 ? guide.Gs_ordre : null,
                ["eg_num_ligne"] = null,
                ["eg_journal"] = null,
                ["eg_cpt_code"] = null,
                ["eg_cpt_val"] = null,
                ["eg_lib_code"] = null,
                ["eg_lib_lig"] = null,
                ["eg_lib_val"] = null,
                ["eg_ref_code"] = null,
                ["eg_ref_lig"] = null,
                ["eg_ref_val"] = null,
                ["eg_mt_cod"] = null,
                ["eg_mt_regle"] = null,
                ["eg_mt_val"] = null,
                ["eg_deb_cred"] = null,
                ["eg_cli_val"] = null
            };

            // The header write, the delete and all line inserts share
            // dataService.m_currentTransaction. A failure in any line therefore also rolls back
            // the header.
            await dataService.BeginTransactionAsync();

            // mise à jour du guide saisie
            await dataService.ExecuteAsync(st, params_g, dataService.m_currentTransaction);

            // suppression avant ajout pour éviter les doublons
            await dataService.ExecuteAsync(stdel, params_g, dataService.m_currentTransaction);

            // mise à jour des éléments du guide saisie
            foreach (var elem in guide.Liste_elem)
            {
                // Every eg_ key is overwritten before each insert, so no value carries over from
                // the previous line. eg_num_ligne comes from the element itself, not from its
                // position in the list.
                params_g["eg_num_ligne"] = elem.Eg_num_ligne;
                params_g["eg_journal"] = elem.Eg_journal;
                params_g["eg_cpt_code"] = elem.Eg_cpt_code;
                params_g["eg_cpt_val"] = elem.Eg_cpt_val;
                params_g["eg_lib_code"] = elem.Eg_lib_code;
                params_g["eg_lib_lig"] = elem.Eg_lib_lig;
                params_g["eg_lib_val"] = elem.Eg_lib_val;
                params_g["eg_ref_code"] = elem.Eg_ref_code;
                params_g["eg_ref_lig"] = elem.Eg_ref_lig;
                params_g["eg_ref_val"] = elem.Eg_ref_val;
                params_g["eg_mt_cod"] = elem.Eg_mt_cod;
                params_g["eg_mt_regle"] = elem.Eg_mt_regle;
                params_g["eg_mt_val"] = elem.Eg_mt_val;
                params_g["eg_deb_cred"] = elem.Eg_deb_cred;
                params_g["eg_cli_val"] = elem.Eg_cli_val;

                await dataService.ExecuteAsync(stelem, params_g, dataService.m_currentTransaction);
            }

            // Confirmer la transaction
            dataService.CommitTransaction();

            // forcer la relecture du liste statique
            await RecupererListeGuidesStatic(true, dataService, dialogService);
            // guide.Gs_id is not updated with a newly assigned id. Callers only see that id
            // through the reloaded shared list.
            return true;
        }
        catch (Exception ex)
        {
            // Rolls back the header, the delete and any lines already inserted before the error is
            // shown.
            dataService.RollbackTransaction();
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            return false;
        }
    }
}
