/*
 * Holds the state of one journal view: its entries, selection, date bounds and debit and credit
 * totals. ServerDataFunc serves a MudBlazor virtualized grid from the in-memory m_ecriture_journal
 * list. Calcul_debit_credit recomputes the totals from that same list, so it has to be run again
 * whenever the list changes.
 */
using BraleZo.Siteweb.Services;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Services;
using MudBlazor.Utilities;
using Syncfusion.Blazor.Grids;
using System.Data;

using Action = System.Action;

namespace BraleZo.Siteweb.Classe.Compta
{
    public class Tab_Journal 
    {       
      
        public ExerciceComptable m_exerciceComptable { set; get; }
        public string m_Label { set; get; }
        public string m_nom_compte { set; get; }
        public string m_poste_journal { set; get; }
        public Guid m_id_tab { set; get; }
        public bool ShowCloseIcon { get; set; } = true;
        public List<EcritureComptable> m_ecriture_journal { set; get; }
        public HashSet<EcritureComptable> m_SelectedJournal { get; set; } = new();
        public string m_OutilsSelection { set; get; } = "";
        public DateTime? m_StartDate { get; set; }
        public DateTime? m_EndDate { get; set; }
        public DateTime? m_DateMinSelect { set; get; }
        public DateTime? m_DateMaxSelec { set; get; }
        public List<JournalComptable> m_liste_journal_comptable { get; set; }
        public int m_CurrentPlanIndex { get; set; }

        public decimal total_debit { set; get; } = 0;
        public decimal total_credit { set; get; } = 0;



        /// <summary>
        /// Grille chargement du journal
        /// </summary>
        /// <param name="gridState"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<GridData<EcritureComptable>> ServerDataFunc(GridStateVirtualize<EcritureComptable> gridState, CancellationToken token) 
        {
            try
            {
                // Works on a new list, so sorting and filtering never reorder m_ecriture_journal
                // itself.
                List<EcritureComptable>? data = m_ecriture_journal.ToList();

                if (gridState.SortDefinitions.Count > 0)
                {
                    // Only the first sort definition is applied; any further ones are ignored.
                    SortDefinition<EcritureComptable> OrderBy = gridState.SortDefinitions.First();
                    if (OrderBy.Descending)
                    {
                        data = data.OrderByDescending(OrderBy.SortFunc).ToList();
                    }
                    else
                    {
                        data = data.OrderBy(OrderBy.SortFunc).ToList();
                    }
                }

                if (gridState.FilterDefinitions.Any())
                {
                    var filterFunctions = gridState.FilterDefinitions.Select(x => x.GenerateFilterFunction());
                    // A row is kept only if it passes every filter, so the filters combine with
                    // AND.
                    data = data.Where(x => filterFunctions.All(f => f(x))).ToList();
                }

                // TotalItems is counted after filtering but before paging, so the grid sizes
                // itself on all matching rows: with 80 matches, StartIndex 40 and Count 50, the
                // page holds 40 rows and TotalItems is 80.
                var count = data.Count;
                data = data.Skip(gridState.StartIndex).Take(gridState.Count).ToList();

                return new GridData<EcritureComptable>() { Items = data, TotalItems = count };
            }
            catch (TaskCanceledException)
            {
                // A cancelled load returns an empty page instead of propagating the cancellation.
                return new GridData<EcritureComptable> { Items = Array.Empty<EcritureComptable>(), TotalItems = 0 };
            }
        }


        /// <summary>
        /// Sums Ec_montant by an exact, case-sensitive match on Ec_deb_cred, so entries marked
        /// neither "D" nor "C" count in neither total.
        /// </summary>
        public void Calcul_debit_credit()
        {
            var collection = m_ecriture_journal;

            total_debit = collection.Where(x => x.Ec_deb_cred == "D").Sum(x => x.Ec_montant);
            total_credit = collection.Where(x => x.Ec_deb_cred == "C").Sum(x => x.Ec_montant);
        }

    }
}
