/*
 * Reads fiscal-year rows from exercice_comptable through the injected data service. One method
 * returns every row and the other returns the single open year. Both show any exception in a
 * dialog through ClassErreur and then return null, so callers must test for null rather than
 * catch.
 */
using BraleZo.Siteweb.Classe.Divers;
using System.Text.Json;
using BraleZo.Siteweb.Interfaces;
using MudBlazor;
using BraleZo.Siteweb.Services;

namespace BraleZo.Siteweb.Classe.Compta;
public class ExerciceComptable
{
    public short Ec_id { get; set; }
    public short Ec_soc { get; set; }
    public DateTime Ec_debut { get; set; }
    public DateTime Ec_fin { get; set; }
    public decimal? Ec_prorata_tva { get; set; }
    /// <summary>
    /// RecupExerciceCourant treats a row whose value here is null as the open year.
    /// </summary>
    public string? Ec_cloture { get; set; }

    public static async Task<List<ExerciceComptable>?> RecupListeExerciceSComptables(IDataService dataService, IDialogService dialogService)
    {
        try
        {

            string st = @"
                                SELECT *
                                FROM exercice_comptable";
            IEnumerable<ExerciceComptable>? result = await dataService.QueryAsync<ExerciceComptable>(st);

            // récupération de la liste des ListeExerciceSComptables sur la base
            if (result != null && result.Any())
            {
                return result.ToList();
            }
            else
            {
                // An empty table is reported to the user as an error and yields null.
                // RecupExerciceCourant instead returns null silently when nothing matches.
                await ClassErreur.AfficheErreur(dialogService, "Erreur", "Aucun exercice comptable trouvé.");
                return null;
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            return null;
        }
    }

    public static async Task<ExerciceComptable?> RecupExerciceCourant(IDataService dataService, IDialogService dialogService)
    {
        try
        {

            // If several rows have a null ec_cloture, the first row returned wins. No ORDER BY
            // fixes which row that is.
            string st = $"SELECT * from exercice_comptable where ec_cloture is null ";
            using var cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

            IEnumerable<ExerciceComptable>? result = await dataService.QueryAsync<ExerciceComptable>(st);
            if (result != null)
            {
                // FirstOrDefault gives null when no open year exists, and no dialog is shown in
                // that case.
                ExerciceComptable? e = result.FirstOrDefault();
                return e;
            }
            else
            {
                return null;
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            return null;
        }
    }
}
