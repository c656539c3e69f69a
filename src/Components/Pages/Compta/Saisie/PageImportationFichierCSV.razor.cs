/*
 * Checks a list of imported accounting entries before they are saved, returning true only when
 * every check passes. The earliest entry date goes first through a shared date check. An optional
 * rule then rejects centralising customer accounts. A single pass over the entries totals credits
 * and debits, checks each account and contra account against the static chart of accounts, and
 * gathers the errors into one text. The balance is judged before those errors are shown, and any
 * exception is reported together with the error text gathered so far.
 */
using BraleZo.Siteweb.Services;
using MudBlazor;

namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie
{
    /// <summary>
    /// Razor page de saisie : PageImportationFichierCSV.razor
    /// Classe : BraleZo.Siteweb.Components.Pages.Compta.Saisie.PageImportationFichierCSV
    /// </summary>
    public partial class PageImportationFichierCSV
    {
        /// <summary>
        /// The first failure to be reported ends the call with false. Line errors are collected and
        /// shown together in one message.
        /// </summary>
        private async Task<bool> VerifLignesAvantEnregistrement()
        {
            // Declared outside the try block so that the catch can still show the errors gathered
            // before the exception.
            string st_err = "";
            try
            {
                bool _err = false;
                decimal cred = 0;
                decimal deb = 0;
                // Only the earliest date of the list is checked. Later dates are not checked again
                // here.
                DateTime DatePlusPetite = m_liste_ecritures.Select(x => x.Ec_date_ecr).Min();
                if (await Classe.VerificationComptable.VerifierDate(DatePlusPetite,DataService,DialogService) == false)
                    return false;

                // With blocking on, one entry on the centraliser account or on a 410 or 411
                // account sets the error flag. The message is shown at once, but the loop below
                // still runs.
                if (m_bloquer_centralisateur == true)
                {
                    Classe.Compta.EcritureComptable cptbloc = m_liste_ecritures.Where(x => x.Ec_poste == Classe.Divers.Parametrage.Poste_client_centralisateur
                || x.Ec_poste.ToString().StartsWith("411")
                || x.Ec_poste.ToString().StartsWith("410")).FirstOrDefault();
                    if (cptbloc != null)
                    {
                        await MessageService.AfficherMessage("POSTE CENTRALISATEUR", "Problème compte centralisateur présent bloqué");
                        _err = true;
                    }
                }
                foreach (Classe.Compta.EcritureComptable ecriture in m_liste_ecritures)
                {
                    // Null and zero amounts add nothing to either total.
                    if (ecriture.Ec_montant_credit != null && ecriture.Ec_montant_credit != 0)
                        cred += ecriture.Ec_montant_credit.Value;
                    if (ecriture.Ec_montant_debit != null && ecriture.Ec_montant_debit != 0)
                        deb += ecriture.Ec_montant_debit.Value;
                    // An entry with a contra account also counts its amount on the opposite side.
                    // For example, a debit of 100 with a contra adds 100 to both deb and cred, so
                    // it balances on its own.
                    if (ecriture.Ec_contrepartie?.Trim().Length > 0)
                    {
                        if (ecriture.Ec_montant_debit != null && ecriture.Ec_montant_debit != 0)
                            cred += ecriture.Ec_montant_debit.Value;
                        else if (ecriture.Ec_montant_credit != null && ecriture.Ec_montant_credit != 0)
                            deb += ecriture.Ec_montant_credit.Value;
                    }
                    // The account number must have exactly 8 characters as text. For example,
                    // 41100000 passes and 4110000 fails. Only an account of the right length is
                    // looked up in the chart.
                    if (ecriture.Ec_poste == null || ecriture.Ec_poste.ToString().Trim().Length != 8)
                    {
                        st_err += "\nErreur numero de compte: longueur doit etre égale à 8 ! Compte: " + ecriture.Ec_poste.ToString().Trim() + " ligne: " + ecriture.Num_ligne.ToString(); ;
                        _err = true;
                    }
                    else
                    {
                        //On vérifie le type de poste
                        Classe.Compta.PlanComptable pc = Classe.Compta.PlanComptable.liste_plan_comptable_static.Where(x => x.Pc_poste == ecriture.Ec_poste).FirstOrDefault();
                        // The lookup matches the exact account number in the static chart list.
                        if (pc == null)
                        {
                            st_err += "\nErreur numero de compte inexistant au plan comptable :  Compte: " + ecriture.Ec_poste.ToString().Trim() + " ligne: " + ecriture.Num_ligne.ToString(); ;
                            _err = true;
                        }
                    }
                    if (string.IsNullOrEmpty(ecriture.Ec_contrepartie) == false)
                    {
                        // A contra account that is null or empty skips these checks. Otherwise it
                        // must also be exactly 8 characters long.
                        if (ecriture.Ec_contrepartie.Trim().Length != 8)
                        {
                            st_err += "\nErreur sur le numero de compte CONTREPARTIE: sa longueur doit etre égale à 8 ! Compte: " + ecriture.Ec_contrepartie.Trim() + " ligne: " + ecriture.Num_ligne.ToString(); ;
                            _err = true;
                        }
                        else
                        {
                            //On vérifie le type de poste
                            Classe.Compta.PlanComptable pc = Classe.Compta.PlanComptable.liste_plan_comptable_static.Where(x => x.Pc_poste == Convert.ToInt32(ecriture.Ec_contrepartie)).FirstOrDefault();
                            // The contra text is converted to an integer for the lookup. Non-digit
                            // text throws and ends in the catch block.
                            if (pc == null)
                            {
                                st_err += "\nErreur numero de compte contrepartie inexistant au plan comptable :  Compte: " + ecriture.Ec_contrepartie.ToString().Trim() + " ligne: " + ecriture.Num_ligne.ToString(); ;
                                _err = true;
                            }
                        }
                    }
                    // Centraliser, 410 and 411 accounts must carry a client on the entry.
                    if (ecriture.Ec_poste == Classe.Divers.Parametrage.Poste_client_centralisateur
                    || ecriture.Ec_poste.ToString().StartsWith("411")
                    || ecriture.Ec_poste.ToString().StartsWith("410"))
                        if (ecriture.Ec_Client == null)
                        {
                            st_err += "\nErreur poste centralisateur sans client attribué :  Compte: " + ecriture.Ec_poste.ToString().Trim() + " ligne: " + ecriture.Num_ligne.ToString(); ;
                            _err = true;
                        }

                }
                // Balance is checked before the gathered errors, so an unbalanced list reports
                // only the gap. The difference is debit minus credit, so debits of 150 against
                // credits of 100 show 50.
                if (cred != deb)
                {
                    await MessageService.AfficherMessage("PROBLEME EQUILIBRE ECRITURES", "Ecritures non équilibrées ... Le cumul  Crédit :" + cred.ToString() + " est différent du cumul Débit : " + deb.ToString() + "  ! \nDifférence =" + (deb - cred).ToString());
                    return false;
                }
                if (_err)
                {
                    await MessageService.AfficherMessage("ERREURS DETECTEES", st_err);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // The text passed here includes the gathered errors and the full exception. The
                // method then returns false.
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", st_err + "\n" + ex.ToString(), false, true, false);
                return false;
            }

        }

    }
}
