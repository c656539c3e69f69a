/*
 * Loads accounting entries into per-account tabs of the entries viewer and moves the selected row
 * inside a tab. RecupPlanComptable_Client opens a selection dialog for a ledger account or a
 * client, derives the fiscal-year date window, and fetches entries through RecupEcritureComptable
 * or RecupEcritureClient. It then opens a tab with AddTab or AddTabClient. UpdateTabContent and
 * UpdateEcritures refill an existing tab, keep the unfiltered list in
 * m_OriginalEcritures_Comptable, reapply filters, recompute period totals and reload the grid.
 * m_modeAffichage picks the ledger or client path, m_exerciceCompt supplies the exercise id to the
 * queries, and errors are shown in a dialog rather than rethrown.
 */
using System.Data.Common;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Interfaces;
using BraleZo.Siteweb.Services;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using BraleZo.Siteweb.Components.Dialog.Divers;
using static BraleZo.Siteweb.Classe.Divers.Constantes;
using Serilog;
using Serilog.Events;

namespace BraleZo.Siteweb.Components.Pages.Compta.Visu;

public partial class PageVisualisationEcritures:ComponentBase, IDisposable
{

    /// <summary>
    /// Works on the active tab, m_UserTabs[m_UserIndex]. With lettrage true, GestionLettrage runs
    /// on the row currently selected before the selection moves. The method is async void, so
    /// callers cannot await it and any exception is handled by the catch here.
    /// </summary>
    private async void SelectionLigneSuivante(bool lettrage=false)
    {
        try
        {
            var currentTab = m_UserTabs[m_UserIndex];
            var list = currentTab.m_Ecritures_Comptable;
            if (list is null || list.Count() <= 0)
                return;

            var listCount = list.Count();
            EcritureComptable ecritureComptable;
            if (lettrage)
            {
                // ElementAt needs an index inside the list; with the -1 left by UpdateTabContent
                // it throws and the error dialog is shown instead of lettering.
                var ecr = list.ElementAt(currentTab.m_index_ligne_selectionnee);
                await GestionLettrage(ecr,currentTab);
            }
            // Moving past the last row wraps to the first. Example: with 3 rows, index 2 becomes
            // 0. Index -1, meaning no row selected, is below listCount - 1, so it is incremented
            // to 0 and the first row is selected.
            if (currentTab.m_index_ligne_selectionnee >= listCount - 1)
            {
                currentTab.m_index_ligne_selectionnee = 0;
            }
            else
            {
                currentTab.m_index_ligne_selectionnee++;
            }
            ecritureComptable = list.ElementAt(currentTab.m_index_ligne_selectionnee);
            // GestionClick receives the newly selected entry, not the one that was just lettered.
            GestionClick(currentTab, ecritureComptable);
        }
        catch (Exception ex) 
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false,true,false);
        }
    }

    /// <summary>
    /// Mirror of SelectionLigneSuivante that moves up instead of down, with the same optional
    /// lettering of the current row before moving.
    /// </summary>
    private async void SelectionLignePrecedente(bool lettrage=false)
    {
        try
        {
            var currentTab = m_UserTabs[m_UserIndex];
            var list = currentTab.m_Ecritures_Comptable;
            if (list is null || list.Count() <= 0)
                return;

            var listCount = list.Count();
            EcritureComptable ecritureComptable;
            if (lettrage)
            {
                var ecr = list.ElementAt(currentTab.m_index_ligne_selectionnee);
                await GestionLettrage(ecr, currentTab);
            }
            // Index 0 or -1 wraps to the last row. Example: with 5 rows, index 0 becomes 4.
            if (currentTab.m_index_ligne_selectionnee <= 0)
            {
                currentTab.m_index_ligne_selectionnee = listCount - 1;
            }
            else
            {
                currentTab.m_index_ligne_selectionnee--;
            }

            ecritureComptable = list.ElementAt(currentTab.m_index_ligne_selectionnee);
            GestionClick(currentTab, ecritureComptable);
        }
        catch (Exception ex) 
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false,true,false);
        }
    }

    

/// <summary>
/// Rebinds a tab to the account or client at tab.m_CurrentPlanIndex in the filtered list of the
/// current mode. That index must come from the same filtered list, as computed by FindIndex in
/// RecupPlanComptable_Client. An index of -1 or one out of range throws, and the error dialog is
/// shown. Entries are reloaded only when both the start and end dates are set.
/// </summary>
private async void UpdateTabContent(Tab_EcrituresComptables tab)
    {
        try
        {
            IEnumerable<IParentComptable> list;

            if (m_modeAffichage != MODE_AFFICHAGE.GENERAL)
                list = m_liste_clientAffichage_filtres;
            else
                list = m_liste_plansComptables_filtres;

            IParentComptable plan = list.ToList()[tab.m_CurrentPlanIndex];

            // In ledger mode the key is Pc_poste; in client mode it is Cc_Id. The label is that
            // key, a space, then the account title or client name.
            int poste = m_modeAffichage == MODE_AFFICHAGE.GENERAL ? ((PlanComptable)plan).Pc_poste : ((Client_Affichage)plan).Cc_Id;
            var label = m_modeAffichage == MODE_AFFICHAGE.GENERAL ? $"{((PlanComptable)plan).Pc_poste} {((PlanComptable)plan).Pc_intitule}" : $"{((Client_Affichage)plan).Cc_Id} {((Client_Affichage)plan).Nom}";

            if (tab.m_StartDate.HasValue && tab.m_EndDate.HasValue)
            {
                // UpdateEcritures gets poste explicitly because tab.m_poste_plan_comptable still
                // holds the previous value until the assignments below run.
                await UpdateEcritures(tab, poste);
            }
            tab.m_LettreesEcritures_Comptable.Clear();
            // -1 means no row is selected; the next move selects row 0 going down, or the last row
            // going up.
            tab.m_index_ligne_selectionnee = -1;
            tab.m_poste_plan_comptable = poste;
            tab.m_Label = label;
            StateHasChanged();
        }
        catch (Exception ex) 
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la mise à jour de la tab", ex.ToString(),false,true,false);
        }
    }

    /// <summary>
    /// Needs tab.m_DateMinSelect, m_StartDate and m_EndDate to have values; otherwise .Value throws
    /// and the error dialog appears. A null tab does nothing. In ledger mode the previous-exercise
    /// sums and both entry lists are replaced; in client mode only the original list is replaced
    /// before filtering.
    /// </summary>
    private async Task UpdateEcritures(Tab_EcrituresComptables tab,int? poste)
    {
        try
        {
            if (tab != null)
            {
                if (m_modeAffichage == MODE_AFFICHAGE.GENERAL)
                {
                    (List<EcritureComptable>,Dictionary<string,decimal>)? liste = (await RecupEcritureComptable(posteId: poste, dateMin: tab.m_DateMinSelect.Value,date_debut_ecr:tab.m_StartDate.Value, dateMax: tab.m_EndDate.Value,selection: tab.m_selection));
                    // liste is never null here, because RecupEcritureComptable returns a tuple
                    // even after an error, holding an empty list and an empty dictionary.
                    tab.m_dic_sum_exercice_prec = liste.Value.Item2;
                    var list = liste.Value.Item1;
                    // m_OriginalEcritures_Comptable is the unfiltered list kept alongside the
                    // displayed one; each is filled by its own CopieProfonde call.
                    tab.m_OriginalEcritures_Comptable = EcritureComptable.CopieProfonde(list);
                    tab.m_Ecritures_Comptable = EcritureComptable.CopieProfonde(list);
                }
                else if (m_modeAffichage == MODE_AFFICHAGE.CLIENT_FOURNISSEUR)
                {
                    List<EcritureComptable>? list = await RecupEcritureClient(id: poste, dateMin: tab.m_DateMinSelect.Value,date_debut_ecr:tab.m_StartDate.Value, dateMax: tab.m_EndDate.Value,selection: tab.m_selection);
                    tab.m_OriginalEcritures_Comptable = EcritureComptable.CopieProfonde(list);
                }
                // Filters are reapplied after each reload, then period totals are recomputed from
                // the tab's lists.
                AppliqueFiltre(tab);
                tab.Calcul_montants_periode();
                StateHasChanged();
                // RefreshDatagrid is async void and is not awaited, so the grid reload can still
                // be running when this method returns.
                RefreshDatagrid();
            }
        }
        catch(Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la mise à jour des écritures comptables", ex.ToString(),false,true,false);
        }
    }

    /// <summary>
    /// Sets m_Loading_ecritures around the server-side reload of the grid. The finally block clears
    /// the flag after success or failure. If the grid reference is still null, only the flag is
    /// toggled.
    /// </summary>
    private async void RefreshDatagrid()
    {
        try
        {
            m_Loading_ecritures = true;
            if (m_ecritures_comptables_dataGrid is not null)
                await m_ecritures_comptables_dataGrid.ReloadServerData();
        }
        catch (Exception ex) 
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false,true,false);
        }
        finally
        {
            m_Loading_ecritures = false;
        }
    }

    /// <summary>
    /// Builds one query for the account's entries and a second one for previous-exercise totals per
    /// debit/credit side. It runs both in parallel under one timeout token and returns (entries,
    /// sums). On failure it shows the error and returns whatever was assigned before the failure,
    /// by default an empty list and an empty dictionary.
    /// </summary>
    private async Task<(List<EcritureComptable>,Dictionary<string,decimal>)> RecupEcritureComptable(int? posteId, DateTime dateMin,DateTime date_debut_ecr,DateTime dateMax,string? selection = null)
    {
        var ecritures = new List<EcritureComptable>();
        Dictionary<string, decimal> debitCreditSums = new Dictionary<string, decimal>();

        try
        {
            // Construire la requête SQL avec des paramètres sécurisés
            string query = @"SELECT * FROM ecriture_comptable WHERE ec_poste = @poste and (ec_lt<>'A' or ec_lt is null)";

            // A lower bound is added only when the start is later than the exercise minimum.
            // Example: a minimum of 1 Jan and a start of 1 Mar adds ec_date_ecr >= 1 Mar. When
            // they are equal, every entry before the end is taken.
            if (date_debut_ecr>dateMin)
                query += " and ec_date_ecr >= @date_debut";

            // The upper bound is exclusive on dateMax plus one day, so entries on dateMax itself,
            // time included, are kept. Example: a dateMax of 31 Dec 2023 gives < 1 Jan 2024.
            query += " and ec_date_ecr < @date_fin";

            // The year of dateMin decides the exercise filter. Current-year entries have no
            // ec_exo_cpt. Entries of other years must match @exo_cpt, which is
            // m_exerciceCompt.Ec_id.
            if (dateMin.Year == DateTime.Today.Year) // Si exercice en cours
            {
                query += " and ec_exo_cpt is null";
            }
            else // Si exercice dossier
            {
                query += " and ec_exo_cpt = @exo_cpt";
            }

            query += " ORDER BY ec_date_ecr ASC";

            // Requête pour calculer les sommes des montants groupées par le signe
            var sumQuery = @"
                                SELECT sum(ec_montant) as sum_montant, ec_deb_cred 
                                FROM ecriture_comptable 
                                WHERE ec_poste=@poste 
                                  AND ec_exo_cpt=@exo 
                                  AND (ec_lt is null or (ec_lt<>'J' and ec_lt<>'X')) 
                                GROUP BY ec_deb_cred";

            // Each call replaces the shared field with a new source. After m_timeOut_requete
            // seconds it cancels both queries, since they share its token.
            m_cancellationToken = new CancellationTokenSource();
            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

            // The same parameter object serves every shape of the query, so date_debut and exo_cpt
            // are passed even when the SQL does not reference them.
            var ecritureTask = DataService.QueryAsync<EcritureComptable>(query,
                m_cancellationToken.Token,
                new
                {
                    poste = posteId,
                    date_debut = date_debut_ecr,
                    date_fin = dateMax.AddDays(1),
                    exo_cpt = m_exerciceCompt?.Ec_id
                });

            // Sums the preceding exercise (Ec_id - 1; an exercise id of 2023 reads 2022). Rows
            // with ec_lt 'J' or 'X' are left out. GROUP BY gives one row per ec_deb_cred value.
            var sumTask = DataService.QueryAsync<(decimal sum_montant, string ec_deb_cred)>(sumQuery,
                m_cancellationToken.Token,
                new
                {
                    poste = posteId,
                    exo = m_exerciceCompt.Ec_id - 1
                });

            // Attendre la fin des deux requêtes en parallèle
            await Task.WhenAll(ecritureTask, sumTask);

            // Task.WhenAll has already completed both tasks, so .Result does not block. If either
            // query failed, WhenAll threw first and the catch ran.
            var ecritureResults = ecritureTask.Result;
            var sumResults = sumTask.Result;

            // Si des écritures comptables ont été retournées, les ajouter à la liste
            if (ecritureResults is not null)
                ecritures = ecritureResults.ToList();

            // Convertir la liste `Dictionary<string, decimal>` en fonction des résultats SQL
            if (sumResults is not null)
            {
                // Each ec_deb_cred value appears once because of the GROUP BY, so ToDictionary
                // gets one key per side.
                debitCreditSums = sumResults.ToDictionary(x => x.ec_deb_cred, x => x.sum_montant);
            }
        }
        catch(Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false,true,false);
        }
        finally
        {
            // Re-renders after both success and failure.
            StateHasChanged();
        }
        return (ecritures,debitCreditSums);
    }

    

    /// <summary>
    /// Ledger mode and client mode each open their own dialog. The dialog returns the chosen item,
    /// the full list, the filtered list and the exercise. A null return, or a null item, list or
    /// exercise, opens no tab. The exercise id is read as a calendar year to build the date window.
    /// </summary>
    private async Task RecupPlanComptable_Client()
    {
        try
        {
            DateTime minDate;
            DateTime maxDate;
            DateTime startDate;
            DateTime endDate;

            if (m_modeAffichage == MODE_AFFICHAGE.GENERAL)
            {
                var dialog = await DialogService.ShowAsync<DialogPlanComptable>("Selection de plan comptable", new DialogParameters { { "m_afficheOption", true } }, new DialogOptions { BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, CloseOnEscapeKey = false });
                var returnValue = await dialog.GetReturnValueAsync<(PlanComptable pc, IEnumerable<PlanComptable> list,IEnumerable<PlanComptable> list_filtre, ExerciceComptable exo)?>();

                if (returnValue is not null)
                {
                    // The filtered list is stored before the null checks, so it is replaced even
                    // when no tab is opened.
                    m_liste_plansComptables_filtres = returnValue.Value.list_filtre.ToList();
                    (PlanComptable pc, IEnumerable<PlanComptable> list,_,ExerciceComptable exo) = returnValue.Value;
                    if (pc is not null && list is not null && exo is not null)
                    {
                        m_planComptable = pc;
                        m_listePlanComptable = list;
                        m_exerciceCompt = exo;
                        // Ec_id goes through ToString and int.Parse to be used as the calendar
                        // year.
                        int year = int.Parse(m_exerciceCompt.Ec_id.ToString());

                        minDate = new DateTime(year, 1, 1);
                        maxDate = new DateTime(year, 12, 31);
                        startDate = new DateTime(year, 1, 1);
                        endDate = new DateTime(year, 12, 31);
                        // For the current year the window ends today instead of 31 Dec. Example:
                        // for exercise 2023, when it is not the current year, the window runs from
                        // 1 Jan 2023 to 31 Dec 2023.
                        if (year == DateTime.Today.Year) // Si exercice en cours
                        {
                            endDate = DateTime.Today;
                        }


                        (List<EcritureComptable> list_ecritures, Dictionary<string, decimal> dic_sum_exercice_prec) = (await RecupEcritureComptable(posteId: m_planComptable.Pc_poste, dateMin: minDate,date_debut_ecr:startDate, dateMax: endDate));

                        // FindIndex gives -1 when the chosen account is not in the filtered list. This
                        // index is relative to m_liste_plansComptables_filtres.
                        var index = m_liste_plansComptables_filtres.ToList().FindIndex(p => p.Pc_poste == m_planComptable.Pc_poste);
                        // The index passed here is what UpdateTabContent later uses to look the
                        // account up in m_liste_plansComptables_filtres.
                        AddTab(Guid.NewGuid(), m_exerciceCompt, m_planComptable, list_ecritures, dic_sum_exercice_prec, startDate, endDate, minDate, maxDate, index);
                    }
                }
            }
            else
            {
                var dialog = await DialogService.ShowAsync<DialogClientAffichage>("Selection",new DialogParameters { { "m_afficheOption", true } }, new DialogOptions { BackdropClick = false, CloseButton = true, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });

                var returnValue = await dialog.GetReturnValueAsync<(Client_Affichage client, List<Client_Affichage> list,List<Client_Affichage> list_filtre, ExerciceComptable exo)?>();

                if (returnValue is not null)
                {
                    m_liste_clientAffichage_filtres = returnValue.Value.list_filtre.ToList();
                    (Client_Affichage client, List<Client_Affichage> list, _, ExerciceComptable exo) = returnValue.Value;
                    if (client is not null && list is not null && exo is not null)
                    {
                        m_clientAffichage = client;
                        m_listeClientAffichage = list;
                        m_exerciceCompt = exo;
                        int year = int.Parse(m_exerciceCompt.Ec_id.ToString());

                        // In this branch endDate and maxDate hold 1 Jan, and startDate and minDate
                        // hold 31 Dec, or today for the current year. Traced through
                        // RecupEcritureClient for 2023: dateMin and date_debut_ecr are both 1 Jan,
                        // so no lower bound is added, and dateMax 31 Dec gives < 1 Jan 2024.
                        endDate = new DateTime(year, 1, 1);
                        startDate = new DateTime(year, 12, 31);
                        maxDate = new DateTime(year, 1, 1);
                        minDate = new DateTime(year, 12, 31);
                        if (year == DateTime.Today.Year) // Si exercice en cours
                        {
                            minDate = DateTime.Today;
                        }

                        List<EcritureComptable> list_ecritures = (await RecupEcritureClient(id: m_clientAffichage.Cc_Id, dateMin: endDate, maxDate, minDate));
                        // The index is relative to m_liste_clientAffichage_filtres and is -1 when
                        // the client is not in that list.
                        var index = m_liste_clientAffichage_filtres.ToList().FindIndex(p => p.Cc_Id == m_clientAffichage.Cc_Id);
                        AddTabClient(Guid.NewGuid(), m_exerciceCompt, m_clientAffichage, list_ecritures, maxDate, minDate, endDate, startDate, index);
                    }
                }
            }
        }
        catch (Exception ex) 
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des plans comptables", ex.ToString(),false,true,false);
        }
    }

    /// <summary>
    /// Same query shape as RecupEcritureComptable, but it reads ecriture_client filtered on
    /// ec_client and computes no previous-exercise sums. It returns an empty list when the query
    /// fails.
    /// </summary>
    private async Task<List<EcritureComptable>> RecupEcritureClient(int? id, DateTime dateMin,DateTime date_debut_ecr,DateTime dateMax,string? selection = null)
    {
        var ecritures = new List<EcritureComptable>();
        try
        {
            var query = @"SELECT *
                          FROM ecriture_client
                          WHERE ec_client = @client and (ec_lt<>'A' or ec_lt is null)";

            if (date_debut_ecr>dateMin)
                query += " and ec_date_ecr >= @date_debut";

            query += " and ec_date_ecr < @date_fin";

            if (dateMin.Year == DateTime.Today.Year) // Si exercice en cours
            {
                query += " and ec_exo_cpt is null";
            }
            else // Si exercice dossier
            {
                query += " and ec_exo_cpt = @exo_cpt";
            }
            query += " ORDER BY ec_date_ecr ASC";

            m_cancellationToken= new CancellationTokenSource();
            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));


            var results = await DataService.QueryAsync<EcritureComptable>(query, m_cancellationToken.Token, new { client = id, date_debut = date_debut_ecr, date_fin = dateMax.AddDays(1), exo_cpt = m_exerciceCompt?.Ec_id });

            // Si des écritures comptables ont été retournées, les ajouter à la liste
            if (results is not null)
            {
                ecritures = results.ToList();
            }
        }
        catch (Exception ex) 
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false,true,false);
        }
        finally
        {
            StateHasChanged();
        }
        return ecritures;
    }

    /// <summary>
    /// Counts entries of the account in the window whose ec_lettrage is null or empty. It returns
    /// true only when that count is 0, and false after an error. For past years the exercise is
    /// matched on dateMin.Year written into the SQL text, not on m_exerciceCompt. No timeout token
    /// is passed to this query.
    /// </summary>
    private async Task<bool> VerifierEcrituresLettrees(int posteId, DateTime dateMin,DateTime date_debut_ecr,DateTime dateMax)
    {
        try
        {
            string sql = @"SELECT COUNT(*)
                                      FROM ecriture_comptable
                                      WHERE ec_poste = @poste 
                                      and (ec_lettrage is null or ec_lettrage='') and (ec_lt<>'A' or ec_lt is null)";

            if (date_debut_ecr > dateMin)
                sql += " AND ec_date_ecr >= @date_debut";

            sql += " AND ec_date_ecr < @date_fin";

            if (dateMin.Year == DateTime.Today.Year) // Si exercice en cours
            {
                sql += " AND ec_exo_cpt IS NULL";
            }
            else // Si exercice dossier
            {
                sql += $" AND ec_exo_cpt = {dateMin.Year}";
            }

            var results = await DataService.QueryAsync<int>(sql, new { poste = posteId, date_debut = date_debut_ecr, date_fin = dateMax.AddDays(1) });

            // Lire le nombre de lignes
            int totalLignes = results.FirstOrDefault();

            // Retourner vrai s'il n'y a aucune écriture non lettrée
            return totalLignes == 0;
        }
        catch (Exception ex) 
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(),false,true,false);
            return false;
        }
        finally
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Builds a tab for a ledger account. The displayed and original lists are each filled with
    /// their own Clone of every entry. m_DateMinSelect and m_DateMaxSelec are the exercise bounds,
    /// and m_StartDate and m_EndDate the displayed window. The tab is appended and made active, and
    /// its period totals are computed. pc must not be null, or the initializer throws into the
    /// catch.
    /// </summary>
    public async void AddTab(Guid id,ExerciceComptable exerciceComptable,PlanComptable pc,List<EcritureComptable> ecritures,Dictionary<string,decimal> dic_sum_exercice_prec,DateTime startDate,DateTime endDate,DateTime minDate,DateTime maxDate,int currentPlanIndex)
    {
        try
        {
            Tab_EcrituresComptables tabec = new()
            {
                m_exerciceComptable = exerciceComptable,
                m_mode_affichage = m_modeAffichage,
                m_id_tab = id,
                m_nom_compte = pc.Pc_intitule,
                m_poste_plan_comptable = pc.Pc_poste,
                m_Label = $"{pc.Pc_poste} {pc.Pc_intitule}",
                m_Ecritures_Comptable = ecritures.Select(e => e.Clone()).ToList(),
                m_OriginalEcritures_Comptable = ecritures.Select(e => e.Clone()).ToList(), // Sauvegarde des écritures non filtrées
                m_dic_sum_exercice_prec = dic_sum_exercice_prec,
                m_StartDate = startDate,
                m_EndDate = endDate,
                m_DateMinSelect = minDate,
                m_DateMaxSelec = maxDate,
                m_CurrentPlanIndex= currentPlanIndex,
                m_planComptable = pc
            };

            m_UserTabs.Add(tabec);
            // The new tab becomes the active one. Example: with two tabs already open, it is added
            // at index 2 and m_UserIndex becomes 2.
            m_UserIndex = m_UserTabs.Count - 1;
            m_stateHasChanged = true;
            tabec.Calcul_montants_periode();
            StateHasChanged();
        }
        catch (Exception ex) 
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'ajout de la tab", ex.ToString(),false,true,false);
        }
    }
}
