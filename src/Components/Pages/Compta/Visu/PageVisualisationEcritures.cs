/*
 * Code-behind methods for a Blazor page that shows accounting entries in tabs, lets the user
 * letter (match) debit and credit entries, and saves the letters to the database. GestionLettrage
 * toggles one entry's letter, then updates the tab's open group (m_LettreesEcritures_Comptable,
 * currentLettrage, m_let_total). It gets letters from EstEquilibre, CheckEcritureLettre and
 * NouveauLettrage. Enregistrer compares the current entries with the tab's snapshot
 * (m_OriginalEcritures_Comptable), writes the differing ones in one transaction through
 * ModifEcrituresLettrage, and then refreshes the snapshot so the next save only sees newer
 * changes. Errors are caught in each method and shown in a dialog instead of being rethrown.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.SqlClient;
using MudBlazor;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;
using Dapper;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq;

namespace BraleZo.Siteweb.Components.Pages.Compta.Visu
{
    public partial class PageVisualisationEcritures : ComponentBase, IDisposable
    {
        #region Méthode

        private async Task Enregistrer(Tab_EcrituresComptables tab)
        {
            try
            {
                // An entry counts as modified only when an original with the same Ec_id exists and
                // ComparerEcrituresComptable reports a difference; entries with no original are
                // never saved.
                var modificationsComptable = tab.m_Ecritures_Comptable.Where(e => tab.m_OriginalEcritures_Comptable.Any(o => o.Ec_id == e.Ec_id && !ComparerEcrituresComptable(e, o))).ToList();
                if (modificationsComptable == null || !modificationsComptable.Any())
                {
                    await DialogService.ShowMessageBox("Message", "Vous n'avez rien modifié", "Ok", null, null, new DialogOptions { BackdropClick = false, CloseButton = true });
                    return;
                }

                // The check spans every lettered entry in the tab rather than each letter: debits
                // of 100 under AA and credits of 60 and 40 under AB still pass.
                decimal totalDebits = tab.m_Ecritures_Comptable?.Where(e => e.Ec_deb_cred == "D" && !string.IsNullOrEmpty(e.Ec_lettrage))?.Sum(e => e.Ec_montant) ?? 0;
                decimal totalCredits = tab.m_Ecritures_Comptable?.Where(e => e.Ec_deb_cred == "C" && !string.IsNullOrEmpty(e.Ec_lettrage))?.Sum(e => e.Ec_montant) ?? 0;

                if (totalDebits != totalCredits)
                {
                    await DialogService.ShowMessageBox("Erreur", "Les totaux de débit et de crédit doivent être égaux pour pouvoir enregistrer.", "Ok", null, null, new DialogOptions { BackdropClick = false, CloseButton = true });
                    return;
                }

                var result = await DialogService.ShowMessageBox("Confirmation", (MarkupString)"Êtes-vous sûr de vouloir enregistrer ?", "Valider", "Annuler", null, new DialogOptions { BackdropClick = false, CloseButton = true });
                // A null result means the dialog was closed without choosing a button, which is
                // treated like Annuler.
                if (result == false || result == null)
                    return;
                
                bool modifOk = await ModifEcrituresLettrage(modificationsComptable);

                if (modifOk)
                {
                    if (modificationsComptable != null)
                    {
                        foreach (var modification in modificationsComptable)
                        {
                            var index = tab.m_OriginalEcritures_Comptable.FindIndex(o => o.Ec_id == modification.Ec_id);
                            if (index != -1)
                            {
                                var originalEcriture = tab.m_OriginalEcritures_Comptable[index];
                                // The snapshot takes a copy of the entry before Ec_date_let is
                                // changed below, so the stored copy keeps the previous date;
                                // ComparerEcrituresComptable does not compare that field.
                                tab.m_OriginalEcritures_Comptable[index] = modification.Clone();
                                
                                // The date follows only a change between no letter and a letter,
                                // matching the dateLet value written by ModifEcrituresLettrage.
                                if (string.IsNullOrEmpty(originalEcriture.Ec_lettrage) && !string.IsNullOrEmpty(modification.Ec_lettrage))
                                {
                                    modification.Ec_date_let = DateTime.Now;
                                }
                                else if (!string.IsNullOrEmpty(originalEcriture.Ec_lettrage) && string.IsNullOrEmpty(modification.Ec_lettrage))
                                {
                                    modification.Ec_date_let = null;
                                }
                            }
                        }
                    }
                    Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                    Snackbar.Add("Les modifications ont été enregistrées avec succès.", Severity.Success);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString(), false, true, false);
            }
        }
        
        /// <summary>
        /// Toggles the letter of one entry: an entry with no letter joins the open group, and an
        /// entry with a letter is removed from its group.
        /// </summary>
        private async Task GestionLettrage(EcritureComptable ecriture, Tab_EcrituresComptables tab)
        {
            try
            {
                if (tab == null || ecriture == null)
                    return;

                if (string.IsNullOrEmpty(ecriture.Ec_lettrage))
                {
                    // A new letter from NouveauLettrage has no entries yet, so EstEquilibre sees a
                    // sum of 0 and treats it as balanced, which leads into the branch below.
                    if (tab.currentLettrage == null)
                        tab.currentLettrage = await NouveauLettrage(tab);

                    // Once the current group is balanced, the entry goes to the first
                    // still-unbalanced letter in the tab, or else to a fresh letter.
                    if (EstEquilibre(tab, tab.currentLettrage))
                    {
                        string lettreRecup = CheckEcritureLettre(tab);
                        if (lettreRecup.Any()){
                            tab.currentLettrage = CheckEcritureLettre(tab);
                        }
                        else
                            tab.currentLettrage = await NouveauLettrage(tab);                    
                    }

                    ecriture.Ec_lettrage = tab.currentLettrage;

                    tab.Calculer_montants_lettrage(ecriture);

                    if (!tab.m_LettreesEcritures_Comptable.Contains(ecriture))
                        tab.m_LettreesEcritures_Comptable.Add(ecriture);

                    // A total of zero means this entry just balanced the group, so the open group
                    // list is emptied and the next lettering starts a new one.
                    if (tab.m_let_total.Equals(0))
                        tab.m_LettreesEcritures_Comptable.Clear();
                }
                else
                {
                    ecriture.Ec_lettrage = "";
                    tab.m_LettreesEcritures_Comptable.Remove(ecriture);
                    tab.Calculer_montants_lettrage(ecriture);
                }
                // This runs after both branches, so it always sees the tab's updated letters.
                ChercheMatch(tab);
                
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString(), false, true, false);
            }
        }
        
        /// <summary>
        /// Returns true when the signed amounts of all entries with this letter (debits positive,
        /// credits negative) sum to 0, for example D 100, C 60 and C 40; a letter with no entries
        /// also gives 0.
        /// </summary>
        private bool EstEquilibre(Tab_EcrituresComptables tab, string lettrage)
        {
            try
            {
                var dansLettrage = tab.m_Ecritures_Comptable.Where(ec => ec.Ec_lettrage == lettrage);
                var solde = dansLettrage
                    .Sum(ec => ec.Ec_deb_cred == "D" ? ec.Ec_montant : -ec.Ec_montant);
                
                if (solde == 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }

        /// <summary>
        /// Groups lettered entries by letter and returns the letter of the first group, in the
        /// order its first entry appears, whose signed sum is not 0; returns an empty string when
        /// every group balances.
        /// </summary>
        private string CheckEcritureLettre(Tab_EcrituresComptables tab)
        {
            try
            {
                if (tab?.m_Ecritures_Comptable == null)
                    return "";

                var ecritureLettre = new List<EcritureComptable>();

                var lettreMatch = tab.m_Ecritures_Comptable
                    .Where(ec => (!string.IsNullOrEmpty(ec.Ec_lettrage)))
                    .GroupBy(ec => ec.Ec_lettrage);

                foreach (var groupe in lettreMatch)
                {
                    var solde = groupe.Sum(ec => ec.Ec_deb_cred == "D" ? ec.Ec_montant : -ec.Ec_montant);

                    if (solde != 0)
                        ecritureLettre.AddRange(groupe);
                }

                var lastLetter = ecritureLettre.FirstOrDefault()?.Ec_lettrage;
                return lastLetter ?? "";
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return "";
            }
        }
        
        /// <summary>
        /// Returns true when the entries match. The letter is compared only by whether it is
        /// present, so changing AA to AB on an entry is not seen as a modification. An exception
        /// returns false, which makes the entry count as modified.
        /// </summary>
        private bool ComparerEcrituresComptable(EcritureComptable ecriture, EcritureComptable original)
        {
            try
            {
                return ecriture.Ec_poste == original.Ec_poste &&
                       ecriture.Ec_date_ecr == original.Ec_date_ecr &&
                       ecriture.Ec_journal == original.Ec_journal &&
                       ecriture.Ec_libelle == original.Ec_libelle &&
                       ecriture.Ec_ref == original.Ec_ref &&
                       ecriture.Ec_montant == original.Ec_montant &&
                       ecriture.Ec_deb_cred == original.Ec_deb_cred &&
                       string.IsNullOrEmpty(ecriture.Ec_lettrage) == string.IsNullOrEmpty(original.Ec_lettrage);
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }

        /// <summary>
        /// Writes the letter and letter date of each given entry in one transaction and returns
        /// whether all updates were committed; on any exception the transaction is rolled back and
        /// false is returned.
        /// </summary>
        private async Task<bool> ModifEcrituresLettrage(List<EcritureComptable> modificationsComptable)
        {
            try
            {
                // The token cancels queries that run longer than Constantes.m_timeOut_requete
                // seconds, which ends in the rollback path.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                await DataService.BeginTransactionAsync();
                
                string sql_commande_update;
                
                // The display mode picks the table: GENERAL updates ecriture_comptable, and any
                // other mode updates ecriture_client.
                if (m_modeAffichage == Constantes.MODE_AFFICHAGE.GENERAL)                
                    sql_commande_update = $@"UPDATE ecriture_comptable SET ec_lettrage = @valeur, ec_date_let = @dateLet WHERE ec_id = @ID";
                else
                    sql_commande_update = $@"UPDATE ecriture_client SET ec_lettrage = @valeur, ec_date_let = @dateLet WHERE ec_id = @ID";

                foreach (var ecriture in modificationsComptable)
                {
                    await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new
                    {
                        valeur = ecriture.Ec_lettrage,
                        dateLet = string.IsNullOrEmpty(ecriture.Ec_lettrage) ? default(DateTime?) : DateTime.Now,
                        ID = ecriture.Ec_id
                    }, DataService.m_currentTransaction);
                }
                DataService.CommitTransaction();
                return true;
            }
            catch (Exception ex)
            {
                DataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }

        /// <summary>
        /// Chooses the letter for the next group: it reuses the open group's letter, or returns the
        /// first letter that no entry in the tab uses yet. It returns null if an exception occurs.
        /// </summary>
        private async Task<string> NouveauLettrage(Tab_EcrituresComptables tab)
        {
            try
            {
                var possibleLetters = Lettrage_Utils.Generate().ToList();

                // The group is still open while it has entries and its total is not 0, so its
                // letter is kept.
                if (tab.m_LettreesEcritures_Comptable.Any() && tab.m_let_total != 0)
                    return tab.m_LettreesEcritures_Comptable.First().Ec_lettrage;

                var existingLetters = tab.m_Ecritures_Comptable
                    .Where(x => !string.IsNullOrWhiteSpace(x.Ec_lettrage))
                    .Select(x => x.Ec_lettrage)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();

                List<string> usedLetters = existingLetters;

                string lastUsedLetter = "";
                if (usedLetters.Any())
                    lastUsedLetter = usedLetters.Last();
                else
                    return "AA";  

                // This fills the first gap, comparing the sorted used letters with the generated
                // list position by position. For example, if the generated list begins AA, AB,
                // then used letters AA, AC differ at index 1 and AB is returned. When every used
                // letter matches, the next generated letter after them is returned.
                for (int i = 0; i < possibleLetters.Count; i++)
                {
                    if (i >= usedLetters.Count || usedLetters[i] != possibleLetters[i])
                    {
                        return possibleLetters[i];
                    }
                }
                
                // This point is reached only when the used letters cover the whole generated list.
                // Reaching ZZ while stepping forward wraps back to AA.
                var nextLetter = Lettrage_Utils.RecupLettrageSuivant(lastUsedLetter);
                while (usedLetters.Contains(nextLetter))
                {
                    nextLetter = Lettrage_Utils.RecupLettrageSuivant(nextLetter);
                    
                    if (nextLetter == "ZZ")
                        return "AA";
                }

                return nextLetter;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString(), false, true, false);
                return null;
            }
        }
        
        /// <summary>
        /// An entry can be edited only when its account number does not start with 512 and
        /// Ec_exo_cpt is null. An exception returns false, which blocks the edit.
        /// </summary>
        private bool PeutModifierEcriture(EcritureComptable ecriture)
        {
            try
            {
                return !ecriture.Ec_poste.ToString().StartsWith("512") && ecriture.Ec_exo_cpt == null;
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService,"Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }
        
        /// <summary>
        /// Stores the new start or end date on the tab, depending on dateDebut, and then reloads
        /// that tab's entries.
        /// </summary>
        private async Task OnDateChanged(Tab_EcrituresComptables tab, DateTime? newDate, bool dateDebut)
        {
            try
            {
                if (tab != null)
                {
                    if (dateDebut)
                        tab.m_StartDate = newDate;
                    else
                        tab.m_EndDate = newDate;

                    // The tab's account selects what is reloaded, so an empty list is reloaded
                    // too.
                    await UpdateEcritures(tab, tab.m_poste_plan_comptable);
                    // The tab's data was replaced after an await, so a render is requested
                    // explicitly.
                    StateHasChanged();
                }
                
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        #endregion
    }
}
