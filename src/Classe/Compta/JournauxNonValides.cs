/*
 * Finds the accounting journals that still hold unvalidated entries up to a given date, with a
 * count per journal. It shows an error dialog and returns null when the query fails or returns
 * nothing.
 */
using System.Data;
using MudBlazor;
using BraleZo.Siteweb.Services;
using DataTable = System.Data.DataTable;

namespace BraleZo.Siteweb.Classe.Compta;

public class JournauxNonValides
{
    public string? Jc_code { get; set; }
    public string? Jc_intitule { get; set; }
    public int Nb_ecr { get; set; }

    public static async Task<List<JournauxNonValides>?> RecupJournalCompta(DateTime date, IDataService dataService,
        IDialogService dialogService, CancellationToken token)
    {
        try
        {
            // An entry is counted when it has no validation date and no ec_exo_cpt, is dated
            // before the bound, and its ec_lt is null or is neither 'J' nor 'X'.
            var req = " select jc_code,jc_intitule  ,(select count (1) from ecriture_comptable where ec_journal=jc_code " +
                      "and ec_date_valid is null  and ec_exo_cpt is null and ec_date_ecr<@date  " +
                      " and (ec_lt is null or (ec_lt<>'J' and ec_lt<>'X'))  ) as nb_ecr " +
                      " from journal_comptable order by jc_intitule asc ";
            
            // Passing day D plus one day, with a strict < in the query, includes the whole of day
            // D.
            var listeJournauxNonValides = await dataService.QueryAsync<JournauxNonValides>(req, token, new { date = date.AddDays(1) });
            // When journals exist but every count is zero, the result is an empty list rather than
            // null.
            if (listeJournauxNonValides is not null && listeJournauxNonValides.Any())
            {
                // Filtrez pour ne conserver que les journaux où nb_ecr est supérieur à 0
                var journauxAvecEcritures = listeJournauxNonValides.Where(x => x.Nb_ecr > 0).ToList();
                return journauxAvecEcritures;
            }

            await ClassErreur.AfficheErreur(dialogService, "Erreur", "Lors de la récuparation de journal", false, true);
            return null;
        }
        catch (Exception e)
        {
            await ClassErreur.AfficheErreur(dialogService, "Erreur", e.ToString(), false, true);
            return null;
        }
    }

    public static async Task NumeroterEcrituresValides()
    {
        
    }
}
