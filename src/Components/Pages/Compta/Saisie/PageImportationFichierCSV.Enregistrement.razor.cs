/*
 * Imports CSV-derived accounting lines from the page's grid into the database after a chain of
 * user confirmations and checks. EnregistrerLignes validates the user, the earliest date and the
 * rows, then runs VerifierExistanceToutesEcritures, which calls VerifierExistanceEcriture per line
 * to count matching stored entries. The save then runs inside one DataService transaction and
 * writes, per line, missing chart-of-accounts rows, the main entry, an optional counter-entry and
 * optional client-ledger rows. UpdateJournalEcritures overwrites every line's journal code from a
 * chosen journal, which later changes how EnregistrerLignes picks journals. All methods share
 * m_liste_ecritures, m_grid_ecritures and m_cancellationToken.
 */
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using System.Data.Common;

namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie
    {
    public partial class PageImportationFichierCSV : ComponentBase, IDisposable
        {
        /// <summary>
        /// Returns true only when every line was written and the transaction committed. Any early
        /// refusal, user cancellation or database error returns false, with a rollback once the
        /// transaction has started. On success the list is emptied and the browser window is asked
        /// to close.
        /// </summary>
        private async Task<bool> EnregistrerLignes()
            {
            try
                {
                // Commits any cell still being edited in the grid so the values read below include
                // the user's last change.
                if (m_grid_ecritures != null)
                    await m_grid_ecritures.EndEditAsync();
                if (UtilisateurService.utilisateur == null)
                    {
                    Snackbar.Add("Aucun utilisateur n'a été trouvé. Merci de vous connecter.", Severity.Error);
                    Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                    return false;
                    }
                if (m_liste_ecritures == null || m_liste_ecritures.Count <= 0)
                    {
                    Snackbar.Add("Aucune ligne n'est à enregistrer", Severity.Warning);
                    Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                    return false;
                    }
                // Only the earliest date of the batch is checked, so that single check accepts or
                // refuses the whole import.
                var date_min = m_liste_ecritures.Select(x => x.Ec_date_ecr).Min();
                if (!await VerificationComptable.VerifierDate(date_min, DataService, DialogService))
                    return false;
                // The message box yields a nullable bool; a dismissed box (null) is treated like
                // "NON" through the ?? false.
                if (!(await DialogService.ShowMessageBox("ENREGISTREMENT", "Etes-vous sur de vouloir enregistrer ces écritures ?", yesText: "OUI", noText: "NON") ?? false))
                    {
                    Snackbar.Add("Vous avez annulé l'enregistrement.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                    return false;
                    }
                // Row-level validation runs after the user has confirmed, so a refusal here ends
                // without writing anything.
                if (await VerifLignesAvantEnregistrement() == false)
                    return false;
                // Besides its result, this call stores a match count in each line's Ec_doublons,
                // and it replaces m_cancellationToken with its own 60-second source.
                if (await VerifierExistanceToutesEcritures() == true)
                    {
                    if (!(await DialogService.ShowMessageBox("ATTENTION", "Des ecritures de la liste existent déjà dans la base de données.\nEtes-vous sur de vouloir continuer l'enregistrement de ces écritures ?", yesText: "OUI", noText: "NON") ?? false))
                        {
                        Snackbar.Add("Vous avez annulé l'enregistrement car des doublons ont été trouvés.", Severity.Warning);
                        Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                        return false;
                        }
                    }
                // st and st_err are declared outside the inner try so the catch blocks can show
                // which row was being written when the failure happened.
                string st_err = "", st = "";
                try
                    {
                    // Stays empty when the first line carries its own journal, so then only
                    // per-line Ec_journal values are sent.
                    string journal_comptable = "";
                    // Only the first line decides whether a journal must be chosen. If it has
                    // none, the selected journal's Jc_code becomes the default for every line.
                    // Lines that carry their own journal replace it further down.
                    if (string.IsNullOrEmpty(m_liste_ecritures[0].Ec_journal))
                        {
                        if (m_comboBox_journal_selectionne == null)
                            {
                            await DialogSfService.AlertAsync("Vous devez choisir un journal comptable !", "Erreur");
                            return false;
                            }
                        journal_comptable = m_comboBox_journal_selectionne.Jc_code;
                        if (!(await DialogService.ShowMessageBox("CONFIRMATION ENREGISTREMENT JOURNAL", "Êtes vous sûr(e) de vouloir enregistrer ces lignes dans le journal: " + m_comboBox_journal_selectionne.Jc_intitule + "?", yesText: "OUI", noText: "NON") ?? false))
                            return false;
                        }
                    else
                        {
                        // A selected journal with lines that already have journals normally means
                        // UpdateJournalEcritures has copied its code into every line, so the user
                        // is asked to confirm that blanket assignment.
                        if (m_comboBox_journal_selectionne != null)
                            {
                            if (!(await DialogService.ShowMessageBox("ATTENTION", "Vous avez assigné le journal '" + m_comboBox_journal_selectionne.Jc_intitule + "' à toutes les écritures de la liste.\nEtes-vous sur de vouloir continuer ?", yesText: "OUI", cancelText: "NON") ?? false))
                                {
                                Snackbar.Add("Vous avez annulé l'enregistrement des lignes.", Severity.Warning);
                                Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                                return false;
                                }
                            }
                        }
                    // A fresh source is needed here because the duplicate check left a 60-second
                    // one behind; reusing it could cancel the inserts partway through.
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    await DataService.BeginTransactionAsync();
                    // Adds the account to plan_comptable only when no row with that pc_poste
                    // exists, so a line may introduce a new account with its Pc_intitule as label.
                    string st_cpt = "if not exists (select pc_poste from plan_comptable where pc_poste=@ec_poste ) insert into plan_comptable (pc_poste,pc_intitule) values (@ec_poste,@pc_intitule)";
                    // ec_date_piece is filled from @ec_date_ecr, so the document date always
                    // equals the entry date for imported lines.
                    string st_gene = "insert into ecriture_comptable  (ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle, ec_ref,ec_montant,ec_deb_cred,ec_lettrage,ec_date_let,ec_util, ec_date_util,ec_exo_cpt,ec_ag,ec_lt,ec_date_valid,ec_num_ecr,ec_date_piece ) values (@ec_poste,@ec_date_ecr,@ec_journal,@ec_code_ana,@ec_libelle, @ec_ref,@ec_montant,@ec_deb_cred,@ec_lettrage,@ec_date_let,@ec_util, @ec_date_util,@ec_exo_cpt,@ec_ag,@ec_lt,@ec_date_valid,@ec_num_ecr,@ec_date_ecr )";
                    // Client-ledger row mirroring a general entry, with ec_client in place of
                    // ec_poste and the same amount, side, date and ec_ag.
                    string st_client = "insert into ecriture_client  (ec_client,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle, ec_ref,ec_montant,ec_deb_cred,ec_lettrage,ec_date_let,ec_util, ec_date_util,ec_exo_cpt,ec_ag,ec_lt,ec_date_valid ) values (@ec_client,@ec_date_ecr,@ec_journal,@ec_code_ana,@ec_libelle, @ec_ref,@ec_montant,@ec_deb_cred,@ec_lettrage,@ec_date_let,@ec_util, @ec_date_util,@ec_exo_cpt,@ec_ag,@ec_lt,@ec_date_valid )";
                    // Starting number for ec_ag, read inside the transaction; it grows by one per
                    // source line, not per inserted row.
                    int ag = await EcritureComptable.Calculer_num_ecriture_Ec_ag(DataService, DialogService);
                    // One dictionary is reused for every statement and every line. Keys that this
                    // method never reassigns, such as ec_code_ana, ec_exo_cpt, ec_lt and
                    // ec_date_let, are sent with their initial value for every row. ec_client
                    // keeps the last value set until another client row overwrites it.
                    var params_sql = new Dictionary<string, object?>
                        {
                            { "ec_journal", journal_comptable },
                            { "ec_date_ecr", null },
                            { "ec_ag", null },
                            { "ec_poste", null },
                            { "ec_code_ana", null },
                            { "ec_libelle", null },
                            { "ec_ref", null },
                            { "ec_montant", null },
                            { "ec_deb_cred", null },
                            { "ec_lettrage", null },
                            { "ec_date_let", null },
                            { "ec_util", UtilisateurService.utilisateur.util_site_id },
                            { "ec_date_util", DateTime.Now },
                            { "ec_exo_cpt", null },
                            { "ec_lt", null },
                            { "ec_date_valid", null },
                            { "ec_num_ecr", null },
                            { "pc_intitule", null },
                            { "ec_client", null }
                        };
                    for (int i = 0; i < m_liste_ecritures.Count; i++)
                        {
                        EcritureComptable ecr = m_liste_ecritures[i];
                        // Zero or negative entry numbers are sent as null, as are missing ones.
                        if (ecr.Ec_num_ecr != null && ecr.Ec_num_ecr > 0)
                            {
                            params_sql["ec_num_ecr"] = ecr.Ec_num_ecr;
                            }
                        else
                            {
                            params_sql["ec_num_ecr"] = null;
                            }
                        if (ecr.Ec_date_valid != null)
                            {
                            params_sql["ec_date_valid"] = ecr.Ec_date_valid;
                            }
                        else
                            {
                            params_sql["ec_date_valid"] = null;
                            }
                        if (!string.IsNullOrEmpty(ecr.Ec_lettrage))
                            {
                            // The letter code is trimmed and cut to two characters, e.g. " ABC "
                            // becomes "AB" and " A " becomes "A".
                            if (ecr.Ec_lettrage.Trim().Length > 2)
                                {
                                params_sql["ec_lettrage"] = ecr.Ec_lettrage.Trim().Substring(0, 2);
                                }
                            else
                                {
                                params_sql["ec_lettrage"] = ecr.Ec_lettrage.Trim();
                                }
                            }
                        else
                            {
                            params_sql["ec_lettrage"] = null;
                            }
                        if (!string.IsNullOrEmpty(ecr.Ec_tag) && ecr.Ec_tag.ToUpper() == "C")// si tag est renseigné l'ecriture a une contrepartie.
                            {
                            // For a line tagged C both its own account and its counterpart account
                            // are ensured in plan_comptable before any entry is inserted.
                            params_sql["pc_intitule"] = ecr.Pc_intitule?.Trim();
                            params_sql["ec_poste"] = ecr.Ec_poste;
                            // Refuses a line on the configured centralising client account, or on
                            // 41110000 or 41100000, when no client is given and
                            // m_bloquer_centralisateur is set, rolling back all lines already
                            // written.
                            if (ecr.Ec_poste != null && (ecr.Ec_poste == Parametrage.Poste_client_centralisateur || ecr.Ec_poste == 41110000 || ecr.Ec_poste == 41100000) && ecr.Ec_Client == null && m_bloquer_centralisateur)
                                {
                                await DialogSfService.AlertAsync("Ligne avec compte centralisateur client impossible a traiter ! Veuillez la supprimer et recommencer l'opération.", "Erreur");
                                DataService.RollbackTransaction();
                                return false;
                                }
                            await DataService.ExecuteAsync(st_cpt, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                            if (!string.IsNullOrEmpty(ecr.Ec_contrepartie))
                                {
                                params_sql["ec_poste"] = ecr.Ec_contrepartie;
                                // Convert.ToInt32 throws on a non-numeric counterpart; that
                                // exception reaches the generic catch below, which rolls back.
                                if ((Convert.ToInt32(ecr.Ec_contrepartie) == Parametrage.Poste_client_centralisateur ||
                                    (ecr.Ec_poste != null && (ecr.Ec_poste == 41110000 || ecr.Ec_poste == 41100000))) && ecr.Ec_Client == null && m_bloquer_centralisateur)
                                    {
                                    await DialogSfService.AlertAsync("Ligne avec compte centralisateur client impossible a traiter ! Veuillez la supprimer et recommencer l'opération.", "Erreur");
                                    DataService.RollbackTransaction();
                                    return false;
                                    }
                                await DataService.ExecuteAsync(st_cpt, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                }

                            }
                        else
                            {
                            // Without the C tag only the line's own account is ensured here, even
                            // if a counterpart is present.
                            params_sql["pc_intitule"] = ecr.Pc_intitule?.Trim();
                            params_sql["ec_poste"] = ecr.Ec_poste;
                            await DataService.ExecuteAsync(st_cpt, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                            }
                        // A line without its own journal keeps whatever the dictionary holds: the
                        // journal of the last earlier line that had one, or the combo-box default.
                        if (!string.IsNullOrEmpty(ecr.Ec_journal))
                            {
                            params_sql["ec_journal"] = ecr.Ec_journal.Trim();
                            }
                        params_sql["ec_date_ecr"] = ecr.Ec_date_ecr;
                        params_sql["ec_ag"] = ag; ag = ag + 1;
                        params_sql["ec_poste"] = ecr.Ec_poste;
                        // Same centralising-account rule as above, applied to every line whether
                        // tagged or not, before its entry is written.
                        if (ecr.Ec_poste != null && (ecr.Ec_poste == Parametrage.Poste_client_centralisateur || ecr.Ec_poste == 41110000 || ecr.Ec_poste == 41100000) && ecr.Ec_Client == null && m_bloquer_centralisateur)
                            {
                            await DialogSfService.AlertAsync("Ligne avec compte centralisateur client impossible a traiter ! Veuillez la supprimer et recommencer l'opération.", "Erreur");
                            DataService.RollbackTransaction();
                            return false;
                            }
                        string? libelle = ecr.Ec_libelle;
                        // Cut to 30 characters, the same length the duplicate query compares, so a
                        // 45-character label is stored as its first 30.
                        if (!string.IsNullOrEmpty(libelle) && libelle.Length > 30)
                            {
                            libelle = libelle[..30];
                            }
                        params_sql["ec_libelle"] = libelle;
                        params_sql["ec_ref"] = ecr.Ec_ref;
                        // Zero-based summary of the current line, reused in every error message
                        // for that line.
                        st = "ligne n° " + i.ToString() + " Date: " + params_sql["ec_date_ecr"] + "; journal: " + params_sql["ec_journal"] + "; " + params_sql["ec_code_ana"] + "; libelle: " + params_sql["ec_libelle"] + "; reference: " + params_sql["ec_ref"] + "; lettrage:" + params_sql["ec_lettrage"] + ";";
                        // A line whose debit is null or zero is written as a credit of
                        // Ec_montant_credit, with its counter-entry as a debit of the same amount;
                        // otherwise the debit side wins even if a credit is also filled.
                        if (ecr.Ec_montant_debit == null || ecr.Ec_montant_debit == 0)
                            {
                            params_sql["ec_montant"] = ecr.Ec_montant_credit;
                            params_sql["ec_deb_cred"] = "C";
                            st_err = "crédit:  poste " + params_sql["ec_poste"] + " ; montant: " + params_sql["ec_montant"] + "€; " + st;
                            Exception? excep = null;
                            // The insert error is captured instead of thrown so one retry can be
                            // attempted before giving up.
                            try
                                {
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                }
                            catch (Exception ex)
                                {
                                excep = ex;
                                }
                            if (excep != null)
                                {
                                if (excep.ToString().ToUpper().Contains("UNIQ") && string.IsNullOrEmpty(params_sql["ec_ref"]?.ToString()))
                                    {
                                    params_sql["ec_ref"] = i;
                                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                    }
                                else
                                    {
                                    DataService.RollbackTransaction();
                                    await ClassErreur.AfficheErreur(DialogService, "ERREUR", st_err + "\n" + excep.ToString());
                                    return false;
                                    }
                                }
                            // In the credit branch, a client-ledger row is added only for the
                            // configured centralising account and only when a client is set.
                            if (ecr.Ec_poste != null && ecr.Ec_poste == Parametrage.Poste_client_centralisateur)
                                {
                                if (ecr.Ec_Client != null)
                                    {
                                    params_sql["ec_client"] = Convert.ToInt32(ecr.Ec_Client);
                                    await DataService.ExecuteAsync(st_client, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                    }
                                }
                            // The counter-entry reuses date, ec_ag, label, reference and amount,
                            // changing only the account and flipping the side to D.
                            if (!string.IsNullOrEmpty(ecr.Ec_contrepartie))
                                {
                                params_sql["ec_poste"] = ecr.Ec_contrepartie;
                                params_sql["ec_deb_cred"] = "D";
                                // Here a counterpart on the configured centralising account
                                // without a client aborts regardless of m_bloquer_centralisateur.
                                if (Convert.ToInt32(ecr.Ec_contrepartie) == Parametrage.Poste_client_centralisateur && ecr.Ec_Client == null)
                                    {
                                    await DialogSfService.AlertAsync("Ligne avec compte centralisateur client impossible a traiter ! veuillez la supprimer et recommencer l'opération", "Erreur");
                                    DataService.RollbackTransaction();
                                    return false;
                                    }
                                st_err = "débit:  poste " + params_sql["ec_poste"] + " ; montant:  " + params_sql["ec_montant"] + "€; " + st;
                                excep = null;
                                try
                                    {
                                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                    }
                                catch (Exception ex)
                                    {
                                    excep = ex;
                                    }
                                if (excep != null)
                                    {
                                    // Tests the reference stored in the dictionary, so a reference
                                    // already replaced by the index in the first retry blocks a
                                    // second retry.
                                    if (excep.ToString().ToUpper().Contains("UNIQ") && string.IsNullOrEmpty(params_sql["ec_ref"]?.ToString()))
                                        {
                                        params_sql["ec_ref"] = i;
                                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                        }
                                    else
                                        {
                                        DataService.RollbackTransaction();
                                        await ClassErreur.AfficheErreur(DialogService, "ERREUR", st_err + "\n" + excep.ToString());
                                        return false;
                                        }

                                    }
                                // The counterpart's client row carries the counterpart account in
                                // ec_poste and the debit side, as set just above.
                                if (Convert.ToInt32(ecr.Ec_contrepartie) == Parametrage.Poste_client_centralisateur && ecr.Ec_Client != null)
                                    {
                                    params_sql["ec_client"] = Convert.ToInt32(ecr.Ec_Client);
                                    await DataService.ExecuteAsync(st_client, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                    }
                                }
                            }
                        else
                            {
                            // Debit branch: mirror image of the credit branch, with the main entry
                            // as D and the counter-entry as C.
                            params_sql["ec_montant"] = ecr.Ec_montant_debit;
                            params_sql["ec_deb_cred"] = "D";
                            st_err = "débit:  poste " + params_sql["ec_poste"] + " ;  montant: " + params_sql["ec_montant"] + "€; " + st;
                            Exception? excep = null;
                            try
                                {
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                }
                            catch (Exception ex)
                                {
                                excep = ex;
                                }
                            if (excep != null)
                                {
                                // This branch tests the line's original Ec_ref rather than the
                                // dictionary value.
                                if (excep.ToString().ToUpper().Contains("UNIQ") && string.IsNullOrEmpty(ecr.Ec_ref))
                                    {
                                    params_sql["ec_ref"] = i;
                                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                    }
                                else
                                    {
                                    DataService.RollbackTransaction();
                                    await ClassErreur.AfficheErreur(DialogService, "ERREUR", st_err + "\n" + excep.ToString());
                                    return false;
                                    }
                                }
                            // Unlike the credit branch, the client-ledger row here is written for
                            // the configured centralising account and for 41110000 and 41100000.
                            if (ecr.Ec_poste != null && (ecr.Ec_poste == Parametrage.Poste_client_centralisateur || ecr.Ec_poste == 41110000 || ecr.Ec_poste == 41100000))
                                {
                                if (ecr.Ec_Client != null)
                                    {
                                    params_sql["ec_client"] = Convert.ToInt32(ecr.Ec_Client);
                                    await DataService.ExecuteAsync(st_client, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                    }
                                }
                            if (!string.IsNullOrEmpty(ecr.Ec_contrepartie))
                                {
                                params_sql["ec_poste"] = ecr.Ec_contrepartie;
                                params_sql["ec_deb_cred"] = "C";
                                // Any client-ledger counterpart, or a main account of 41110000 or
                                // 41100000, without a client aborts the save here, independent of
                                // m_bloquer_centralisateur.
                                if ((Convert.ToInt32(ecr.Ec_contrepartie) == Parametrage.Poste_client_centralisateur ||
                                    (ecr.Ec_poste != null && (ecr.Ec_poste == 41110000 || ecr.Ec_poste == 41100000))) && ecr.Ec_Client == null)
                                    {
                                    await DialogService.ShowMessageBox("ERREUR", "Ligne avec compte centralisateur client impossible a traiter ! Veuillez la supprimer et recommencer l'opération.", yesText: "OK");
                                    DataService.RollbackTransaction();
                                    return false;
                                    }
                                st_err = "crédit: poste " + params_sql["ec_poste"] + " ;  montant: " + params_sql["ec_montant"] + "€; " + st;
                                excep = null;
                                try
                                    {
                                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                    }
                                catch (Exception ex)
                                    {
                                    excep = ex;
                                    }
                                if (excep != null)
                                    {
                                    if (excep.ToString().ToUpper().Contains("UNIQ") && string.IsNullOrEmpty(ecr.Ec_ref))
                                        {
                                        params_sql["ec_ref"] = i;
                                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                        }
                                    else
                                        {
                                        DataService.RollbackTransaction();
                                        await ClassErreur.AfficheErreur(DialogService, "ERREUR", st_err + "\n" + excep.ToString());
                                        return false;
                                        }
                                    }
                                // The counterpart gets its client-ledger row on the same three
                                // accounts as the main debit entry, provided a client is set.
                                if (Convert.ToInt32(ecr.Ec_contrepartie) == Parametrage.Poste_client_centralisateur || Convert.ToInt32(ecr.Ec_contrepartie) == 41110000 || Convert.ToInt32(ecr.Ec_contrepartie) == 41100000)
                                    {
                                    if (ecr.Ec_Client != null)
                                        {
                                        params_sql["ec_client"] = Convert.ToInt32(ecr.Ec_Client);
                                        await DataService.ExecuteAsync(st_client, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                                        }
                                    }
                                }
                            }
                        }
                    // Reached only after every line and its counterpart succeeded, so the import
                    // is all-or-nothing.
                    DataService.CommitTransaction();
                    await DialogSfService.AlertAsync("Enregistrement effectué avec succès!", "INFO");
                    m_liste_ecritures.Clear();
                    // Closes the browser window hosting the page through JavaScript interop; the
                    // list has already been cleared.
                    await JSRuntime.InvokeVoidAsync("window.close");
                    return true;
                    }
                catch (DbException ex)
                    {
                    // Any database error, including a second uniqueness failure during a retry,
                    // undoes every row of the batch.
                    DataService.RollbackTransaction();
                    // st_err still describes the row being inserted when the error arose, so the
                    // user sees which line clashes.
                    if (ex.ToString().ToUpper().Contains("UNIQ"))
                        await DialogSfService.AlertAsync("Une ligne identique à la ligne suivante existe déjà. Il faut modifier le libellé ou la référence afin de pouvoir l'enregistrer.\n" + st_err, "ERREUR");
                    else
                        await ClassErreur.AfficheErreur(DialogService, "Erreur", st + "\n" + st_err + "\n" + ex.ToString());
                    return false;
                    }
                catch (Exception ex)
                    {
                    // Failures can happen before BeginTransactionAsync, for example in the journal
                    // dialogs, so rollback is attempted only when a transaction exists.
                    if (DataService.m_currentTransaction != null)
                        DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", st + "\n" + st_err + "\n" + ex.ToString());
                    return false;
                    }
                }
            catch (Exception ex)
                {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
                }
            }

        /// <summary>
        /// Returns the user's answer, so false for a null journal, an empty list or a refusal.
        /// Because the answer is set before the update, the result stays true if the grid refresh
        /// then fails.
        /// </summary>
        private async Task<bool> UpdateJournalEcritures(JournalComptable? journal)
            {
            bool confirmation = false;
            try
                {
                if (journal == null)
                    return false;
                // changer le code journal des lignes
                if (m_liste_ecritures != null && m_liste_ecritures.Count > 0)
                    {
                    confirmation = await DialogService.ShowMessageBox("ATTENTION", "Etes-vous sur de vouloir assigner le journal '" + journal.Jc_intitule + "' à toutes les écritures ?\n\nAttention, si vous souhaitez revenir en arrière par la suite, il faudra importer de nouveau les écritures.",
                            yesText: "OUI", cancelText: "NON") ?? false;
                    if (confirmation)
                        {
                        // The original per-line journals are overwritten in memory and cannot be
                        // restored without reimporting, as the dialog warns.
                        m_liste_ecritures.ForEach(x => x.Ec_journal = journal.Jc_code);
                        // The null-forgiving operator assumes the grid has been rendered; a null
                        // grid throws and the error is only displayed.
                        await m_grid_ecritures!.Refresh();
                        }
                    }
                }
            catch (Exception ex)
                {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            return confirmation;
            }

        /// <summary>
        /// Returns true when at least one line has stored matches. It updates Ec_doublons on each
        /// line it reaches and overwrites m_cancellationToken, which the save then replaces before
        /// writing.
        /// </summary>
        private async Task<bool> VerifierExistanceToutesEcritures()
            {
            try
                {
                if (m_liste_ecritures == null || m_liste_ecritures.Count == 0)
                    return false;
                var timeout = 60;// en secondes
                                 // Créer un nouveau CancellationTokenSource avec un délai d'expiration
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(timeout));
                foreach (EcritureComptable ecr in m_liste_ecritures)
                    {
                    // Once the 60 seconds are spent the remaining lines are skipped and keep their
                    // previous Ec_doublons values.
                    if (m_cancellationToken.IsCancellationRequested) break;
                    // Errors for a single line are displayed inside the call and do not stop the
                    // loop.
                    await VerifierExistanceEcriture(ecr, m_cancellationToken.Token);
                    }
                return m_liste_ecritures.Any(x => x.Ec_doublons > 0);
                }
            catch (Exception ex)
                {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
                }
            }

        /// <summary>
        /// Counts stored entries that match one line and writes the count into Ec_doublons. Errors
        /// are displayed and swallowed, leaving the previous count. The query reads
        /// m_cancellationToken directly, so that field must be set before the call.
        /// </summary>
        private async Task VerifierExistanceEcriture(EcritureComptable ecr, CancellationToken token)
            {
            try
                {
                if (ecr == null)
                    return;
                // A stored entry matches on date, account, amount and side, on the first 10
                // reference characters and the first 30 label characters with spaces removed, and
                // only if its ec_exo_cpt is null.
                var sql_verif_exist = @"
                            SELECT count(1) as nb
                            FROM ecriture_comptable
                            WHERE ec_date_ecr = @date
                            AND ec_poste = @poste
                            AND ec_montant = @montant
                            AND ec_deb_cred = @deb
                            AND REPLACE(LEFT(ec_ref, 10), ' ', '') = REPLACE(LEFT(@reference, 10), ' ', '') 
                            AND REPLACE(LEFT(ec_libelle, 30), ' ', '') = REPLACE(LEFT(@libelle, 30), ' ', '') 
                            AND ec_exo_cpt IS NULL";
                var parameters = new
                    {
                    date = ecr.Ec_date_ecr,
                    poste = ecr.Ec_poste,
                    montant = ecr.Ec_montant_credit != null && ecr.Ec_montant_credit != 0 ? ecr.Ec_montant_credit : ecr.Ec_montant_debit,
                    deb = ecr.Ec_montant_credit != null && ecr.Ec_montant_credit != 0 ? "C" : "D",
                    reference = ecr.Ec_ref,
                    libelle = ecr.Ec_libelle,
                    };
                var result = await DataService.QueryDataTableAsync(sql_verif_exist, m_cancellationToken!.Token, parameters);
                // An empty result is treated as a failure rather than as zero matches, so
                // Ec_doublons is not changed for that line.
                if (result == null || result.Rows.Count <= 0) throw new Exception("Impossible de vérifier les doublons de l'écriture " + ecr.Ec_libelle + ".");
                // The count comes back through its string form, and any value above zero marks the
                // line as a duplicate for VerifierExistanceToutesEcritures.
                ecr.Ec_doublons = Convert.ToInt32(result.Rows[0]["nb"].ToString());
                }
            catch (Exception ex)
                {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
        }
    }
