/*
 * Moves the active user tab to the next or previous item of the filtered chart-of-accounts list,
 * or of the client list depending on the display mode, and rebuilds the tab's working entries for
 * a selected view. Both navigation handlers first ask for confirmation when an edited entry
 * differs from its original. They then find the current item's position and choose the target
 * index with wraparound before passing the tab to UpdateTabContent. When the fast display setting
 * is on, they skip items without entries and items for which VerifierEcrituresLettrees returns
 * true. ChangeVue resets the working entries from the originals, stores the selection and then
 * relies on AppliqueFiltre to rebuild the list.
 */
using BraleZo.Siteweb.Services;
namespace BraleZo.Siteweb.Components.Pages.Compta.Visu;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Blazored.LocalStorage;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Navigations;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Data;
using MudBlazor;

using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using Syncfusion.Blazor.Grids.Internal;
using static BraleZo.Siteweb.Classe.Divers.Constantes;
using BraleZo.Siteweb.Interfaces;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components.Web;
using Task = System.Threading.Tasks.Task;

public partial class PageVisualisationEcritures : ComponentBase, IDisposable
{
    /// <summary>
    /// Because this is async void, callers cannot await it, so the catch block below is the only
    /// place its errors surface.
    /// </summary>
    private async void PlanComptableSuivant()
    {
        Tab_EcrituresComptables currentTab = null;
        try
        {
            // An out-of-range m_UserIndex throws here and ends in the error dialog.
            currentTab = m_UserTabs[m_UserIndex];
            // Vérifier s'il y a des modifications non enregistrées
            var modifications = currentTab.m_Ecritures_Comptable.Where(e =>
                currentTab.m_OriginalEcritures_Comptable.Any(o => o.Ec_id == e.Ec_id && !ComparerEcrituresComptable(e, o))).ToList();

            // An entry counts as modified only if an original with the same Ec_id exists and
            // ComparerEcrituresComptable returns false for the pair. Entries without a matching
            // original are ignored.
            if (modifications != null && modifications.Any())
            {
                var result = await DialogService.ShowMessageBox(
                    "Confirmation",
                    (MarkupString)"Vous avez des modifications non enregistrées. Voulez-vous continuer ?",
                    yesText: "Continuer",
                    noText: "Annuler",
                    options: new DialogOptions
                    {
                        BackdropClick = false,
                        CloseButton = true
                    });

                // The dialog result is a nullable bool, and null means it was closed with the
                // close button. Both null and false cancel, so navigation continues only after an
                // explicit "Continuer".
                if (result == false || result == null)
                    return;
            }

            // Using dynamic lets the same code read Pc_poste or Cc_Poste and m_contient_ecritures
            // from either item type.
            var itemsEnCours = m_modeAffichage == MODE_AFFICHAGE.GENERAL ? m_liste_plansComptables_filtres.Cast<dynamic>() : m_liste_clientAffichage_filtres.Cast<dynamic>();
            var itemsAsList = itemsEnCours.ToList();
            var count = itemsAsList.Count;

            // Trouver l'index correspondant au plan comptable ou client affichage actuel

            var currentIndex = itemsAsList.FindIndex(item =>
                m_modeAffichage != MODE_AFFICHAGE.GENERAL ? item is Client_Affichage && ((Client_Affichage)item).Cc_Id == currentTab.m_poste_plan_comptable :
                    item is PlanComptable && ((PlanComptable)item).Pc_poste == currentTab.m_poste_plan_comptable);

            // In client mode the tab's poste is matched against Cc_Id, and in general mode against
            // Pc_poste. If the current item is no longer in the filtered list, this exception
            // leaves the tab unchanged and shows the error dialog.
            if (currentIndex == -1)
            {
                throw new InvalidOperationException("Index actuel non trouvé.");
            }

            // Déterminer les indices des plans comptables contenant des écritures

            if (ParametresService.m_Parametres != null ? ParametresService.m_Parametres.m_comptabilite_affichage_rapide : false)
            {
                // Only items flagged m_contient_ecritures are candidates. Collecting their indices
                // first makes each membership test in the loop cheap.
                var indicesAvecEcritures = new HashSet<int>();
                for (var i = 0; i < count; i++)
                {
                    if (itemsAsList[i].m_contient_ecritures)
                    {
                        indicesAvecEcritures.Add(i);
                    }
                }

                // Trouver l'index suivant en contournant les index sans écritures

                var startIndex = (currentIndex + 1) % count;
                // Example: with count 5 and currentIndex 4, startIndex is (4 + 1) % 5 = 0, so the
                // search wraps to the first item.
                var indexToCheck = startIndex;

                // Each index is visited at most once, and the current item is checked last. If
                // nothing qualifies, m_CurrentPlanIndex keeps its previous value.
                do
                {
                    int idx1 = m_modeAffichage == MODE_AFFICHAGE.GENERAL ? itemsAsList[indexToCheck].Pc_poste : itemsAsList[indexToCheck].Cc_Poste;
                    // This call is awaited for every visited index, including indices without
                    // entries, and it uses the tab's date range. Each .Value throws if that date
                    // is null.
                    bool b_sont_ecritures_lettrees = await VerifierEcrituresLettrees(idx1, currentTab.m_DateMinSelect.Value, currentTab.m_StartDate.Value, currentTab.m_EndDate.Value);
                    if (indicesAvecEcritures.Contains(indexToCheck) && !b_sont_ecritures_lettrees)
                    {
                        currentTab.m_CurrentPlanIndex = indexToCheck;
                        break;
                    }
                    indexToCheck = (indexToCheck + 1) % count;
                }
                while (indexToCheck != startIndex);
            }
            else
            {
                // Without fast display the adjacent item is taken even if it has no entries. For
                // example, with count 3 and currentIndex 2, nextIndex is 0.
                var nextIndex = (currentIndex + 1) % count;
                currentTab.m_CurrentPlanIndex = nextIndex;
            }

            // The tab content is rebuilt even when the search found no other qualifying index.
            UpdateTabContent(currentTab);
            await RemoveFocusFromButton("btn-suivant");
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors du changement de plan comptable vers suivant", ex.ToString(), false, true, crash: false);
        }
    }

    /// <summary>
    /// Mirrors PlanComptableSuivant but moves backwards, with the same confirmation, lookup and
    /// skipping rules.
    /// </summary>
    private async void PlanComptablePrecedent()
    {
        Tab_EcrituresComptables currentTab = null;
        try
        {
            currentTab = m_UserTabs[m_UserIndex];
            // Vérifier s'il y a des modifications non enregistrées
            var modifications = currentTab.m_Ecritures_Comptable.Where(e =>
                currentTab.m_OriginalEcritures_Comptable.Any(o => o.Ec_id == e.Ec_id && !ComparerEcrituresComptable(e, o))).ToList();

            if (modifications != null && modifications.Any())
            {
                var result = await DialogService.ShowMessageBox(
                    "Confirmation",
                    (MarkupString)"Vous avez des modifications non enregistrées. Voulez-vous continuer ?",
                    yesText: "Continuer",
                    noText: "Annuler",
                    options: new DialogOptions
                    {
                        BackdropClick = false,
                        CloseButton = true
                    });

                if (result == false || result == null)
                    return;
            }

            var itemsEnCours = m_modeAffichage == MODE_AFFICHAGE.GENERAL ? m_liste_plansComptables_filtres.Cast<dynamic>() : m_liste_clientAffichage_filtres.Cast<dynamic>();
            var itemsAsList = itemsEnCours.ToList();
            var count = itemsAsList.Count();

            // Trouver l'index correspondant au plan comptable actuel
            var currentIndex = itemsAsList.FindIndex(item =>
                m_modeAffichage != MODE_AFFICHAGE.GENERAL ? item is Client_Affichage && ((Client_Affichage)item).Cc_Id == currentTab.m_poste_plan_comptable :
                    item is PlanComptable && ((PlanComptable)item).Pc_poste == currentTab.m_poste_plan_comptable);

            if (currentIndex == -1)
            {
                throw new InvalidOperationException("Index actuel non trouvé.");
            }

            // Déterminer les indices des plans comptables contenant des écritures

            if (ParametresService.m_Parametres != null ? ParametresService.m_Parametres.m_comptabilite_affichage_rapide : false)
            {
                var indicesAvecEcritures = new HashSet<int>();
                for (var i = 0; i < count; i++)
                {
                    if (itemsAsList[i].m_contient_ecritures)
                    {
                        indicesAvecEcritures.Add(i);
                    }
                }

                // Trouver l'index précédent en contournant les index sans écritures

                var startIndex = (currentIndex - 1 + count) % count;
                // Adding count before the modulo keeps the index non-negative. For example, with
                // count 5 and currentIndex 0, startIndex is (0 - 1 + 5) % 5 = 4.
                var indexToCheck = startIndex;

                do
                {
                    int idx1 = m_modeAffichage == MODE_AFFICHAGE.GENERAL ? itemsAsList[indexToCheck].Pc_poste : itemsAsList[indexToCheck].Cc_Poste;
                    bool b_sont_ecritures_lettrees = await VerifierEcrituresLettrees(idx1, currentTab.m_DateMinSelect.Value, currentTab.m_StartDate.Value, currentTab.m_EndDate.Value);
                    if (indicesAvecEcritures.Contains(indexToCheck) && !b_sont_ecritures_lettrees)
                    {
                        currentTab.m_CurrentPlanIndex = indexToCheck;
                        break;
                    }
                    // Steps backwards with the same wrap, so each index is checked once before the
                    // loop meets startIndex again.
                    indexToCheck = (indexToCheck - 1 + count) % count;
                }
                while (indexToCheck != startIndex);
            }
            else
            {
                var precedentIndex = (currentIndex - 1 + count) % count;
                currentTab.m_CurrentPlanIndex = precedentIndex;
            }

            UpdateTabContent(currentTab);
            await RemoveFocusFromButton("btn-precedent");
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors du changement de plan comptable vers suivant", ex.ToString(), false, true, crash: false);
        }
    }

    // Méthodes
    private async void ChangeVue(string m_selection, Tab_EcrituresComptables tab)
    {
        try
        {
            if (tab == null)
                return;
                
            // Rebuilding the working entries as clones of the originals discards unsaved edits, so
            // later comparisons against the originals start clean.
            tab.m_Ecritures_Comptable = tab.m_OriginalEcritures_Comptable.Select(e => e.Clone()).ToList();
            tab.m_selection = m_selection;
            // AppliqueFiltre switches on tab.m_selection, so the selection must be stored before
            // this call.
            AppliqueFiltre(tab);
            RefreshDatagrid();
            // Lettering totals are recomputed after filtering so they match the new working list.
            tab.Calculer_montants_lettrage();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors l'application du filtre de vue", ex.ToString(), false, true, crash: false);
        }
    }

    /// <summary>
    /// Its only await is in the catch block, so the filtering runs to completion before ChangeVue,
    /// which does not await it, continues.
    /// </summary>
    private async void AppliqueFiltre(Tab_EcrituresComptables tab)
    {
        try
        {
            switch (tab.m_selection)
            {
                // Every case rebuilds the working list from fresh clones, so edits made in a view
                // never change the originals.
                case "Tout voir":
                    tab.m_LettreesEcritures_Comptable.Clear();
                    tab.m_Ecritures_Comptable = tab.m_OriginalEcritures_Comptable.Select(e => e.Clone()).ToList();
                    break;

                case "Lettrage pointage":
                    tab.m_LettreesEcritures_Comptable.Clear();
                    // Keeps only entries whose Ec_lettrage is null or empty.
                    tab.m_Ecritures_Comptable = tab.m_OriginalEcritures_Comptable.Where(x => string.IsNullOrEmpty(x.Ec_lettrage))
                        .Select(e => e.Clone()).ToList();
                    break;

                case "Correction lettrage pointage":
                    tab.m_LettreesEcritures_Comptable.Clear();
                    tab.m_Ecritures_Comptable = tab.m_OriginalEcritures_Comptable.Select(e => e.Clone()).ToList();
                    break;

                // Unlike the other cases, this one leaves m_LettreesEcritures_Comptable as it was.
                // A selection matching no case keeps the working list set by the caller.
                case "Non lettrées":
                    tab.m_Ecritures_Comptable = tab.m_OriginalEcritures_Comptable.Where(x => string.IsNullOrEmpty(x.Ec_lettrage))
                        .Select(e => e.Clone()).ToList();
                    break;
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors l'application du filtre de vue", ex.ToString(), false, true, crash: false);
        }
    }
}
