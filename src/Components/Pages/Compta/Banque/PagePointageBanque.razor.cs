/*
 * Runs a bank-reconciliation ("pointage") page. The user picks a bank account and a pointing date,
 * loads that account's ledger entries up to the date, and toggles a "P" mark with that date on
 * entries by click or Enter. RecupEcritureComptable computes debit and credit totals from the
 * loaded entries, split into marks made before the date and marks made on it, and GererPointage
 * and Depointer keep those totals in step as marks change. Enregistrer writes the marks of the
 * listed entries back in one transaction. The CSV, Excel and PDF exports build a file, and the PDF
 * is also downloaded, before EnvoyerMail offers to send it. Keyboard handling goes through JS
 * interop and is switched off around dialogs; m_dotNetHelper records whether it is attached, and
 * m_cancellationToken holds the timeout of the latest query until FermerPage cancels and disposes
 * it.
 */
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Components.Dialog.Compta.Banque;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Helper;
using BraleZo.Siteweb.Services;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Components.Pages.Compta.Banque
{
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    [Route("/pointage_banque")]
    public partial class PagePointageBanque
    {
        private SfDatePicker<DateTime> dt_debut;
        /// <summary>
        /// Reference to the pointing-date picker. PointerAutreDate sets it editable again and moves
        /// focus to it, so it must be bound before that method runs.
        /// </summary>
        private SfDatePicker<DateTime> dt_date_pointage;
        /// <summary>
        /// Rows shown in the grid, set by RecupEcritureComptable: unmarked entries and those marked
        /// on or after the pointing date. Enregistrer writes back the mark of every entry in it,
        /// and the Excel and PDF exports read it; PointerAutreDate sets it to null.
        /// </summary>
        private ObservableCollection<EcritureComptable> m_Ecritures_Comptables;
        private EcritureComptable m_EcrSel;

        /// <summary>
        /// Start of the open fiscal year, set by RecupDebutExercice. It stays at today if that
        /// query returns null.
        /// </summary>
        DateTime m_Date_Debut_Exercice = DateTime.Today;
        /// <summary>
        /// Pointing date, kept as a date without time by OnEndDateChanged. It is compared with
        /// Ec_date_let to sort marks into before, on or after the date.
        /// </summary>
        DateTime m_Date_Pointage = DateTime.Today;

        /// <summary>
        /// Amounts of credit and debit entries marked on the pointing date. GererPointage adds and
        /// subtracts them, Depointer zeroes them and RecupEcritureComptable recomputes them.
        /// </summary>
        decimal m_cred_point = 0;
        decimal m_deb_point = 0;
        /// <summary>
        /// Amounts of entries marked before the pointing date. Only RecupEcritureComptable sets
        /// them, because those entries are filtered out of the grid and cannot be toggled.
        /// </summary>
        decimal m_cred_point_init = 0;
        decimal m_deb_point_init = 0;
        /// <summary>
        /// Totals of all loaded credit and debit entries, whether marked or not.
        /// </summary>
        decimal m_cred = 0;
        decimal m_deb = 0;

        bool deja_charge = false;

        /// <summary>
        /// Numeric value of m_solde_pointage as parsed by CalculDiff. It becomes 0 when the input
        /// is empty.
        /// </summary>
        decimal m_solde_saisi = 0;

        /// <summary>
        /// Label "name poste" of the chosen bank, also used in the PDF file name.
        /// </summary>
        string? m_lib_banque = "";
        /// <summary>
        /// Set whenever a mark changes and cleared only after Enregistrer commits. Rafraichir,
        /// PointerAutreDate and ExportVersPDF ask for confirmation while it is true.
        /// </summary>
        bool m_modif = false;
        bool m_stateHasChanged = false;
        bool m_showCloseIcon = false;
        /// <summary>
        /// Bank in use. It is null until RecupBanque resolves one; the entry query, the dialogs and
        /// the exports read its Bs_poste and Bs_nom.
        /// </summary>
        BanqueSociete? m_banque;
        /// <summary>
        /// Token source of the latest database call. RecupDebutExercice, RecupEcritureComptable and
        /// Enregistrer each replace it with a new one cancelled after Constantes.m_timeOut_requete
        /// seconds, and FermerPage cancels and disposes whichever is current.
        /// </summary>
        CancellationTokenSource? m_cancellationToken;
        MudDataGrid<EcritureComptable>? m_ecritures_comptables_dataGrid;

        /// <summary>
        /// Starts true; AfficherDatesSaisie flips it on each call.
        /// </summary>
        bool m_cacher_colonnes = true;

        private string? m_solde_pointage { get; set; } = ""; // Contient le solde saisi par l'utilisateur

        /// <summary>
        /// True after a successful load and false again after PointerAutreDate clears the list.
        /// </summary>
        private bool m_ecritures_chargees { get; set; } = false;

        /// <summary>
        /// Grid of m_Ecritures_Comptables. It is refreshed after marks change so RowBound reapplies
        /// the row classes, and its primary-key lookup gives row indexes.
        /// </summary>
        private SfGrid<EcritureComptable>? m_grid_ecritures { get; set; }
        /// <summary>
        /// Index of the selected row in the grid's current view. A click or Enter sets it through
        /// the primary key, and the up and down arrows move it within zero to count minus one.
        /// </summary>
        private int m_index_ligne_selection = 0;

        /// <summary>
        /// The lock and flag let one arrow-key selection run at a time. A key press that arrives
        /// while a previous SelectRowAsync is still awaiting returns at once and is dropped.
        /// </summary>
        private readonly object _lock = new object();
        private bool isSelecting = false;

        private bool m_isloading = false;
        /// <summary>
        /// The setter calls StateHasChanged so the loading state shows as soon as it changes, not
        /// at the next render.
        /// </summary>
        private bool m_isLoading
        {
            get => m_isloading;
            set
            {
                m_isloading = value;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Non-null exactly while the key events are registered. InitKeyboardEvents creates it, and
        /// DisableKeyboardEvents disposes it and sets it back to null.
        /// </summary>
        private DotNetObjectReference<PagePointageBanque>? m_dotNetHelper;

        /// <summary>
        /// Subscribes to navigation so that leaving the page tears it down. ChargerPage is async
        /// void and is not awaited, so this method returns before the year start and the bank are
        /// known; errors inside ChargerPage are shown by ChargerPage itself.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                NavigationManager.LocationChanged += OnLocationChanged;
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
            }
        }

        /// <summary>
        /// Runs only after the first render, because the JS functions work on elements that exist
        /// only after rendering. Grid sizing comes first, then the keys are attached; if the bank
        /// dialog already attached them, InitKeyboardEvents returns early.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Assurez-vous que le rendu initial s'est déroulé
                if (!firstRender)
                {
                    return;
                }

                await ResizeGrid();

                await InitKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Fires on any navigation. FermerPage unsubscribes this handler, so it runs at most once
        /// per subscription.
        /// </summary>
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Also runs FermerPage. If navigation already closed the page, the handler is already
        /// removed and the token is null, and DisableKeyboardEvents does nothing while
        /// m_dotNetHelper is null, so a second call has no further effect.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Teardown order: stop receiving navigation events, cancel and release the pending query,
        /// then detach the keys so script code can no longer call into the component.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                // Étape 1 : Déconnexion de l'événement
                NavigationManager.LocationChanged -= OnLocationChanged;

                // Étape 2 : Annulation des tâches en cours
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancel is requested only if it has not been already.
                        // ObjectDisposedException is caught so that a source disposed elsewhere
                        // still reaches the Dispose and null below.
                        if (!m_cancellationToken.IsCancellationRequested)
                        {
                            if (!m_cancellationToken.Token.IsCancellationRequested)
                            {
                                m_cancellationToken.Cancel();
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Ignorer les exceptions si le jeton est déjà disposé
                    }

                    // The field is set to null so a second call skips this block.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }

                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        /// <summary>
        /// Reads the fiscal-year start first and then resolves the bank, one after the other, with
        /// the loading state set around both. Entries are not loaded here.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;

            try
            {
                await RecupDebutExercice();
                await RecupBanque();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                m_isLoading = false;
            }
        }

        /// <summary>
        /// Calls the JS function adjustGridContainerHeight and then re-renders so the grid takes
        /// the new height.
        /// </summary>
        private async Task ResizeGrid()
        {
            try
            {
                // Appelle la fonction JavaScript
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Toggles the mark on one entry. An unmarked entry (null or blank) gets "P" and the
        /// pointing date, and its amount is added to the debit or credit on-date total. A marked
        /// entry is unmarked only if its mark date equals the pointing date; marks made on other
        /// dates are left as they are. Example: pointing date D, debit 100 unmarked → "P", date D,
        /// m_deb_point +100; a second click removes the mark and subtracts 100.
        /// </summary>
        private async void GererPointage(EcritureComptable ecriture)
        {
            try
            {
                if (ecriture.Ec_lettrage == null || ecriture.Ec_lettrage.Trim().Length == 0)
                {
                    ecriture.Ec_lettrage = "P";
                    ecriture.Ec_date_let = m_Date_Pointage.Date;
                    // The side is compared case-insensitively; any value other than "D" counts as
                    // credit.
                    if (ecriture.Ec_deb_cred.ToUpper() == "D")
                    {
                        m_deb_point += ecriture.Ec_montant;
                    }
                    else
                    {
                        m_cred_point += ecriture.Ec_montant;
                    }

                    m_modif = true;
                }
                else
                {
                    if (ecriture.Ec_date_let == m_Date_Pointage)
                    {
                        ecriture.Ec_lettrage = null;
                        ecriture.Ec_date_let = null;
                        if (ecriture.Ec_deb_cred.ToUpper() == "D")
                        {
                            m_deb_point -= ecriture.Ec_montant;
                        }
                        else
                        {
                            m_cred_point -= ecriture.Ec_montant;
                        }

                        m_modif = true;
                    }
                }

                // Refresh so RowBound reapplies the row class for the new mark.
                await m_grid_ecritures.Refresh();

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Finds unmarked entries of the table that could balance its current letter total. A
        /// negative total looks for debits of the absolute amount, and a zero or positive total
        /// looks for credits. Example: m_let_total = -50 → unmarked "D" entries of exactly 50. The
        /// side is compared exactly as "D" or "C", without case folding.
        /// </summary>
        private void ChercheMatch(Tab_EcrituresComptables tab)
        {
            try
            {
                string deb_cred;
                decimal montant;

                montant = 0;
                if (tab.m_let_total < 0)
                {
                    montant = tab.m_let_total * -1;
                    deb_cred = "D";
                }
                else
                {
                    montant = tab.m_let_total;
                    deb_cred = "C";
                }

                tab.m_matchListeComptable = new List<EcritureComptable>();

                foreach (EcritureComptable comptable in tab.m_Ecritures_Comptable)
                {
                    if (comptable.Ec_deb_cred == deb_cred && comptable.Ec_montant == montant)
                    {
                        if (string.IsNullOrEmpty(comptable.Ec_lettrage))
                        {
                            tab.m_matchListeComptable.Add(comptable);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Writes the mark and mark date of each entry in the grid list, changed or not, in one
        /// transaction. Entries marked before the pointing date are not in the list and are not
        /// touched. Any failure, including an empty (null) list, rolls back. m_modif is cleared
        /// only after the commit and the success message.
        /// </summary>
        private async Task Enregistrer()
        {
            try
            {
                try
                {
                    // Initialiser une transaction
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    await DataService.BeginTransactionAsync();

                    string sql_commande_update = "UPDATE ecriture_comptable SET ec_lettrage = @valeur, ec_date_let = @dateLet WHERE ec_id = @ID";

                    // Sauvegarder les modifications
                    foreach (var ecriture in m_Ecritures_Comptables)
                    {
                        // Passes the current transaction so each update joins it and the rollback
                        // can undo all of them.
                        await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { Valeur = ecriture.Ec_lettrage, dateLet = ecriture.Ec_date_let, ID = ecriture.Ec_id }, DataService.m_currentTransaction);
                    }

                    // Commit de la transaction
                    DataService.CommitTransaction();

                    await DialogService.ShowMessageBox("Succès", "Les modifications ont été enregistrées avec succès.", "OK");
                    m_modif = false;
                }
                catch (Exception ex)
                {
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// A closed confirmation box returns null, which counts as "no". Reloading recomputes every
        /// total from the database and discards unsaved marks.
        /// </summary>
        private async Task Rafraichir()
        {
            try
            {
                bool reponse = true;
                if (m_modif)
                {
                    reponse = await DialogService.ShowMessageBox("Confirmation abandon modifications", "Des modifications ne sont pas enregistrées/validées dans ce menu , souhaitez-vous quand même rafraichir ?", yesText: "Oui", noText: "Non") ?? false;
                }

                if (reponse)
                {
                    await RecupEcritureComptable();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task AFAIRE()
        {
            await DialogService.ShowAsync<DialogErreur>("A faire");
        }

        /// <summary>
        /// Opens the totals dialog for the account's poste and waits for it to close; its result is
        /// not read. The keys are registered again in finally, even after an error.
        /// </summary>
        private async Task TOTAUXPOINTAGES()
        {
            try
            {
                // As around the bank dialog, the page's keys are off while the dialog is open.
                await DisableKeyboardEvents();
                IDialogReference dialogRef = await DialogService.ShowAsync<DialogTotauxPointages>($"Totaux pointages {m_banque.Bs_nom} {m_banque.Bs_poste}", new DialogParameters<DialogModifEcritureJournal> { { "m_poste", m_banque.Bs_poste } }
                , new DialogOptions { BackdropClick = false, CloseButton = true, MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
                await dialogRef.Result;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }

        /// <summary>
        /// Opens the payment-entry page as a dialog for the current bank. When it closes with data,
        /// pending marks are saved without asking so the reload does not lose them. Because a
        /// successful Enregistrer clears m_modif, Rafraichir then reloads without a prompt; if the
        /// save failed, m_modif is still set and Rafraichir asks.
        /// </summary>
        private async Task SaisieCheque()
        {
            try
            {
                // As around the bank dialog, the page's keys are off while the dialog is open.
                await DisableKeyboardEvents();
                IDialogReference dialogRef = await DialogService.ShowAsync<PageSaisieReglement>($"Saisie règlement {m_banque.Bs_nom} {m_banque.Bs_poste}", new DialogParameters<DialogModifEcritureJournal> { { "m_banque", m_banque } }
                , new DialogOptions { BackdropClick = false, CloseButton = true, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });

                DialogResult result = await dialogRef.Result;
                if (!result.Canceled)
                {
                    if (result.Data != null)
                    {
                        if (m_modif)
                        {
                            await Enregistrer();
                        }

                        await Rafraichir();

                        StateHasChanged();
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }

        /// <summary>
        /// Returns the letter of the first unbalanced group, or "" if every group balances or the
        /// table has no list. Debits count as positive and any other side as negative. Example:
        /// letter "A" with D 100 and C 100 sums to 0 and is balanced; letter "B" with D 80 and C 50
        /// sums to 30, so "B" is returned.
        /// </summary>
        private string CheckEcritureLettre(Tab_EcrituresComptables tab)
        {
            try
            {
                if (tab?.m_Ecritures_Comptable == null)
                {
                    return "";
                }

                var ecrituresAvecLettrage = new List<EcritureComptable>();

                // Grouper par lettre
                var groupesParLettre = tab.m_Ecritures_Comptable
                    .Where(ec => !string.IsNullOrEmpty(ec.Ec_lettrage))
                    .GroupBy(ec => ec.Ec_lettrage);

                foreach (var groupe in groupesParLettre)
                {
                    // Calculer la somme des débits et crédits pour cette lettre
                    decimal somme = groupe.Sum(ec => ec.Ec_deb_cred == "D" ? ec.Ec_montant : -ec.Ec_montant);

                    // Si la somme est différente de zéro, ajouter ces écritures
                    if (somme != 0)
                    {
                        ecrituresAvecLettrage.AddRange(groupe);
                    }
                }

                // Retourner la lettre de la première écriture dont le lettrage n'est pas équilibré (ou vide sinon)
                return ecrituresAvecLettrage.FirstOrDefault()?.Ec_lettrage ?? "";
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Equal when these eight fields match. The id and the mark date are not compared.
        /// </summary>
        private bool ComparerEcrituresComptable(EcritureComptable ecriture, EcritureComptable original)
        {
            try
            {
                return ecriture.Ec_poste == original.Ec_poste && ecriture.Ec_date_ecr == original.Ec_date_ecr && ecriture.Ec_journal == original.Ec_journal
                    && ecriture.Ec_libelle == original.Ec_libelle && ecriture.Ec_ref == original.Ec_ref && ecriture.Ec_montant == original.Ec_montant
                    && ecriture.Ec_deb_cred == original.Ec_deb_cred && ecriture.Ec_lettrage == original.Ec_lettrage;
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Detaches the keys first so the dialog receives keyboard input. With exactly one bank it
        /// is taken directly; zero banks, several banks or a null list open the choice dialog.
        /// Cancelling leaves m_banque unchanged, so it stays null on first load. The keys are
        /// reattached in finally, also after the early return.
        /// </summary>
        private async Task RecupBanque()
        {
            try
            {
                await DisableKeyboardEvents();

                List<BanqueSociete>? items_banque;
                // A fresh source that is never cancelled, so this call has no timeout and
                // FermerPage cannot cancel it.
                var token = new CancellationTokenSource().Token;
                if ((items_banque = await BanqueSociete.RecupererListeBanques(DataService, DialogService, token)) != null)
                {
                    if (items_banque.Count == 1)
                    {
                        m_banque = items_banque.First();
                        m_lib_banque = $"{m_banque.Bs_nom} {m_banque.Bs_poste}";

                        return;
                    }
                }

                IDialogReference dialogRef = await DialogService.ShowAsync<DialogChoixBanque>("Sélection de la banque"
                    , new DialogOptions { BackdropClick = false, CloseButton = true, MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });

                DialogResult dialogResult = await dialogRef.Result;
                if (!dialogResult.Canceled)
                {
                    if (dialogResult.Data != null)
                    {
                        m_banque = (BanqueSociete)dialogResult.Data;
                        m_lib_banque = $"{m_banque.Bs_nom} {m_banque.Bs_poste}";
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }

        /// <summary>
        /// Reads the start of the open fiscal year (no closing date) and keeps the date part of the
        /// first row. With no row, FirstOrDefault yields DateTime.MinValue, and that becomes
        /// m_Date_Debut_Exercice. ChargerPage ignores the returned value.
        /// </summary>
        private async Task<DateTime> RecupDebutExercice()
        {
            DateTime date_debut_exercice = DateTime.Today;

            try
            {
                string? sql_commande = "SELECT ec_debut from exercice_comptable where ec_cloture is null ";

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                var debuts = await DataService.QueryAsync<DateTime>(sql_commande, cts: m_cancellationToken.Token);
                if (debuts != null)
                {
                    var list = debuts.ToList();
                    date_debut_exercice = list.FirstOrDefault().Date;

                    // Mettre à jour la propriété m_Date_Debut_Exercice
                    m_Date_Debut_Exercice = date_debut_exercice;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Forcer le rafraîchissement de l'UI si nécessaire
                StateHasChanged();
            }

            return date_debut_exercice;
        }

        /// <summary>
        /// Loads the bank account's entries, excluding those with ec_lt 'A' and those whose
        /// ec_exo_cpt is set, dated strictly before the day after the pointing date. That includes
        /// the whole pointing day even when the date has a time part. It rebuilds all six totals
        /// and the grid list, and returns the full list including entries marked before the date.
        /// </summary>
        private async Task<List<EcritureComptable>> RecupEcritureComptable()
        {
            m_isLoading = true;

            List<EcritureComptable>? ecritures = new List<EcritureComptable>();
            try
            {
                string? sql_commande = @"SELECT *
                          FROM ecriture_comptable
                          WHERE ec_poste = @poste and (ec_lt<>'A' or ec_lt is null) and ec_exo_cpt is null
                          and ec_date_ecr<@datep
                            ORDER BY ec_date_ecr ASC";

                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                var entries = await DataService.QueryAsync<EcritureComptable>(sql_commande, cts: m_cancellationToken.Token, new { poste = m_banque.Bs_poste, dateP = m_Date_Pointage.AddDays(1) });
                if (entries != null)
                {
                    ecritures = entries.ToList();

                    // Totals are reset only when the query returns a list; on a null result the
                    // previous totals remain.
                    m_cred_point = 0;
                    m_deb_point = 0;
                    m_cred_point_init = 0;
                    m_deb_point_init = 0;
                    m_cred = 0;
                    m_deb = 0;

                    foreach (EcritureComptable ecriture in ecritures)
                    {
                        if (ecriture.Ec_deb_cred.ToUpper() == "D")
                        {
                            m_deb += ecriture.Ec_montant;

                            // Only a non-blank mark counts. Example with pointing date D: debit
                            // 200 marked before D → m_deb_point_init; debit 50 marked on D →
                            // m_deb_point; debit 70 marked after D, or 30 unmarked → only m_deb. A
                            // mark with a null date fails both comparisons and also lands only in
                            // m_deb.
                            if (ecriture.Ec_lettrage != null && ecriture.Ec_lettrage.Trim().Length > 0)
                            {
                                if (ecriture.Ec_date_let < m_Date_Pointage)
                                {
                                    m_deb_point_init += ecriture.Ec_montant;
                                }
                                else
                                {
                                    if (ecriture.Ec_date_let == m_Date_Pointage)
                                    {
                                        m_deb_point += ecriture.Ec_montant;
                                    }
                                }
                            }
                        }
                        else
                        {
                            m_cred += ecriture.Ec_montant;
                            if (ecriture.Ec_lettrage != null && ecriture.Ec_lettrage.Trim().Length > 0)
                            {
                                if (ecriture.Ec_date_let < m_Date_Pointage)
                                {
                                    m_cred_point_init += ecriture.Ec_montant;
                                }
                                else
                                {
                                    if (ecriture.Ec_date_let == m_Date_Pointage)
                                    {
                                        m_cred_point += ecriture.Ec_montant;
                                    }
                                }
                            }
                        }
                    }

                    // Drops entries marked before the pointing date, since they are settled and
                    // cannot be toggled. What remains is unmarked entries and those marked on or
                    // after the date.
                    m_Ecritures_Comptables = new ObservableCollection<EcritureComptable>(ecritures.Where(x => x.Ec_date_let >= m_Date_Pointage || x.Ec_date_let is null).ToList());

                    await m_grid_ecritures.Refresh();

                    // Mettre à jour la propriété pour indiquer que la liste des écritures a été chargée
                    m_ecritures_chargees = true;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                // Runs even after a failure so the grid height and the loading flag are restored.
                await ResizeGrid();

                m_isLoading = false;
            }

            return ecritures;
        }

        /// <summary>
        /// Empty input sets the parsed balance to 0. Otherwise commas become points and the text is
        /// parsed with the invariant culture. Example: "1234,56" → "1234.56" → 1234.56. "1.234,56"
        /// becomes "1.234.56", which fails to parse; an error is shown and m_solde_saisi keeps its
        /// previous value.
        /// </summary>
        private async Task CalculDiff()
        {
            try
            {
                // Vérifier si m_solde_pointage est vide
                if (string.IsNullOrEmpty(m_solde_pointage))
                {
                    m_solde_saisi = 0;
                    return;
                }

                // Variable pour stocker la valeur convertie
                decimal valeurConvertie = 0m;

                // Normaliser la chaîne pour remplacer d'éventuelles virgules par des points
                string valeurNormalisee = m_solde_pointage.Replace(',', '.');

                // Essayer de parser la chaîne normalisée avec CultureInfo.InvariantCulture
                bool conversionReussie = decimal.TryParse(valeurNormalisee, NumberStyles.Any, CultureInfo.InvariantCulture, out valeurConvertie);
                if (!conversionReussie)
                {
                    // Si la conversion échoue, afficher un message d'erreur
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", "Impossible de récupérer le 'solde pointage' renseigné en tant que nombre décimal.");
                    return;
                }

                // Si la conversion réussit, stocker la valeur convertie
                m_solde_saisi = valeurConvertie;

                // Calcul du différentiel
                decimal different = m_solde_saisi - m_deb_point_init - m_deb_point + m_cred_point_init + m_cred_point;

                // Rafraîchir l'interface utilisateur si nécessaire
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Removes the marks dated on the pointing date from the loaded list. The on-date totals
        /// are zeroed because they are exactly the amounts just unmarked; earlier and later marks
        /// and their totals are unchanged. m_modif is set only if at least one entry matched.
        /// </summary>
        private async void Depointer()
        {
            try
            {
                foreach (var ecriture in m_Ecritures_Comptables.Where(x => x.Ec_date_let == m_Date_Pointage))
                {
                    ecriture.Ec_date_let = null;
                    ecriture.Ec_lettrage = null;
                    m_modif = true;
                }

                m_deb_point = m_cred_point = 0;

                await m_grid_ecritures.Refresh();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// After confirmation, clears the list, the marked totals and the loaded flag, and reopens
        /// the date picker so a new date can be chosen before the next load. Declining only shows a
        /// message and leaves m_modif and the data unchanged.
        /// </summary>
        private async void PointerAutreDate()
        {
            try
            {
                bool reponse = true;
                if (m_modif)
                {
                    reponse = await DialogService.ShowMessageBox("Confirmation abandon modifications", "Des modifications ne sont pas enregistrées/validées dans ce menu , souhaitez-vous quand même faire le pointage à une autre date ?", yesText: "Oui", noText: "Non") ?? false;
                }

                if (reponse)
                {
                    m_Ecritures_Comptables = null;
                    m_deb_point_init = m_deb_point = m_cred_point_init = m_cred_point = 0;
                    m_ecritures_chargees = false;

                    dt_date_pointage.Readonly = false;

                    await dt_date_pointage.FocusAsync();
                }
                else
                {
                    await MessageService.AfficherMessage("Opération annulée", "Opération annulée");
                }
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Calling it twice restores the previous state.
        /// </summary>
        private void AfficherDatesSaisie()
        {
            try
            {
                m_cacher_colonnes = !m_cacher_colonnes;
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Exports the rows of the given table, not the page's grid list. An empty or null list
        /// only shows a warning. Each amount goes in the debit column when the side is exactly "D"
        /// and in the credit column otherwise, formatted with the current culture. A null result
        /// from the CSV service stops before the email step.
        /// </summary>
        private async Task ExportVersCSV(Tab_EcrituresComptables tab)
        {
            try
            {
                // Préparer les données à exporter
                List<EcritureData> donnees = null;
                string nom_fichier = "";

                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                donnees = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                    Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage,
                }).ToList();
                // The timestamp format uses dashes and an underscore, so the name has no slash or
                // colon.
                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.csv";

                // Configurer les colonnes spécifiques pour l'export CSV (facultatif)
                var exportCsvColumns = new Dictionary<string, ColonneExcel>
                {
                    { "Date", new ColonneExcel { Entete = "Date"} },
                    { "JO", new ColonneExcel { Entete = "JO."} },
                    { "Libelle", new ColonneExcel { Entete = "Libellé"} },
                    { "Reference", new ColonneExcel { Entete = "Référence"} },
                    { "Debit", new ColonneExcel { Entete = "Débit"} },
                    { "Credit", new ColonneExcel { Entete = "Crédit"} },
                    { "Lettrage", new ColonneExcel { Entete = "Lettrage"} },
                };

                // Exporter vers CSV et télécharger
                var csvContent = await CSVService.ExportToCsvAsync(donnees, nom_fichier, exportCsvColumns);
                if (csvContent == null) return;

                var fichiers_reponse = new List<(byte[] Fichier, string NomFichier, string ContentType)>
                    {
                        (System.Text.Encoding.UTF8.GetBytes(csvContent), nom_fichier, "text/csv")
                    };

                await this.EnvoyerMail(fichiers_reponse);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Same mapping as the CSV export, applied to the page's grid list: unmarked entries plus
        /// those marked on or after the pointing date.
        /// </summary>
        private async Task ExportVersExcel()
        {
            try
            {
                List<EcritureData> donnees = null;
                string nom_fichier = "";

                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                donnees = m_Ecritures_Comptables.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                    Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage,
                }).ToList();
                nom_fichier = $"Pointage bancaire {m_banque.Bs_poste}_{m_banque.Bs_nom}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.xlsx";

                // Configurer les colonnes spécifiques pour l'export Excel (facultatif)
                var exportCsvColumns = new Dictionary<string, ColonneExcel>
                {
                    { "Date", new ColonneExcel { Entete = "Date"} },
                    { "JO", new ColonneExcel { Entete = "JO."} },
                    { "Libelle", new ColonneExcel { Entete = "Libellé"} },
                    { "Reference", new ColonneExcel { Entete = "Référence"} },
                    { "Debit", new ColonneExcel { Entete = "Débit"} },
                    { "Credit", new ColonneExcel { Entete = "Credit"} },
                    { "Lettrage", new ColonneExcel { Entete = "Lettrage"} },
                };

                // Exporter vers Excel et télécharger
                byte[]? fichier_excel = await ExcelService.ExportToExcelAsync(donnees, nom_fichier, exportCsvColumns);
                if (fichier_excel == null) return;

                var fichiers_reponse = new List<(byte[] Fichier, string NomFichier, string ContentType)>
                    {
                        (fichier_excel, nom_fichier, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
                    };

                await this.EnvoyerMail(fichiers_reponse);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Offers to save pending marks first; if the user declines, the report uses the unsaved
        /// marks in memory. The detail rows are the entries still outstanding at the pointing date:
        /// unmarked, or marked after it. Entries marked on the date are left out.
        /// </summary>
        private async Task ExportVersPDF()
        {
            try
            {
                if (m_modif)
                {
                    bool repons = await DialogService.ShowMessageBox("Modifications non enregistrées", "Des modifications ne sont pas enregistrées/validées dans ce menu , vous devriez les enregistrer pour que l'édition de rapprochement corresponde bien à ce qui est enregistré \nEnregistrer?", yesText: "Oui", noText: "Non") ?? false;
                    if (repons)
                    {
                        await Enregistrer();
                    }
                }

                // Préparer les données à exporter
                List<EcritureData> donnees = null;
                string nom_fichier = "";

                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count <= 0)
                {
                    Snackbar.Add("Impression annulée car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Example with pointing date D: unmarked → kept; marked after D → kept; marked on
                // D → excluded.
                donnees = m_Ecritures_Comptables.Where(x => x.Ec_date_let is null || x.Ec_date_let > m_Date_Pointage).Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D" ? e.Ec_montant.ToString() : "",
                    Credit = e.Ec_deb_cred != "D" ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage,
                }).ToList();
                // Both dates have their "/" replaced or are written so the name can be used as a
                // download file name.
                nom_fichier = $"Rapprochement bancaire {m_lib_banque}_{m_Date_Pointage.ToShortDateString().Replace("/", "_")}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.pdf";

                // Exporter vers PDF et télécharger
                bool afficher_solde = false;
                byte[]? tab_pdf = await GenerateTableau_RapprochementBAncaire_PDFAsync(nom_fichier, donnees, afficher_solde);
                if (tab_pdf == null) return;

                var fichiers_reponse = new List<(byte[] Fichier, string NomFichier, string ContentType)>
                    {
                        (tab_pdf, nom_fichier, "application/pdf")
                    };

                await this.EnvoyerMail(fichiers_reponse);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Builds an A4 PDF in memory: a title with the date and the current company, the account
        /// and edit-date lines, a six-column detail table from donnees, then a three-row summary.
        /// It downloads the file, returns the bytes, and returns null after showing any error.
        /// </summary>
        public async Task<byte[]?> GenerateTableau_RapprochementBAncaire_PDFAsync(string nom_fichier, List<EcritureData> donnees, bool afficher_solde = false)
        {
            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    var document = new iTextSharp.text.Document(iTextSharp.text.PageSize.A4, 10f, 10f, 20f, 20f);
                    var writer = iTextSharp.text.pdf.PdfWriter.GetInstance(document, memoryStream);
                    writer.PageEvent = new PdfEventHelper();

                    document.Open();

                    var titrage = new iTextSharp.text.Phrase();
                    string lib = "RAPPROCHEMENT BANCAIRE AU " + m_Date_Pointage.ToShortDateString();
                    titrage.Add(new iTextSharp.text.Chunk(lib, PDFService.m_font_bold));
                    titrage.Add(new iTextSharp.text.Chunk(Environment.NewLine));

                    var soc_en_cours = BraleZo.Siteweb.Classe.Divers.Societe.Societe_en_cours;
                    if (soc_en_cours != null)
                    {
                        titrage.Add(new iTextSharp.text.Chunk($"{soc_en_cours.Soc_Nom_Courant} ( {soc_en_cours.Soc_raison_sociale} ) ", PDFService.m_font_bold));
                    }

                    // The single title cell spans both columns, so the 80/20 widths do not change
                    // its layout.
                    var titrage_table = new iTextSharp.text.pdf.PdfPTable(2)
                    {
                        SpacingAfter = 10,
                        TotalWidth = document.PageSize.Width - document.LeftMargin - document.RightMargin,
                    };
                    titrage_table.SetWidths(new float[] { 80, 20 });

                    var titrageCell = new iTextSharp.text.pdf.PdfPCell(titrage)
                    {
                        Border = iTextSharp.text.Rectangle.NO_BORDER,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER,
                        Colspan = 2
                    };
                    titrage_table.AddCell(titrageCell);

                    document.Add(titrage_table);

                    var compte = new iTextSharp.text.Paragraph($"Compte {m_banque.Bs_poste} : {m_banque.Bs_nom}", PDFService.m_font_normal)
                    {
                        Alignment = iTextSharp.text.Element.ALIGN_LEFT
                    };
                    document.Add(compte);

                    var date = new iTextSharp.text.Paragraph("Edité le " + DateTime.Today.ToShortDateString(), PDFService.m_font_normal)
                    {
                        Alignment = iTextSharp.text.Element.ALIGN_RIGHT
                    };
                    document.Add(date);

                    // Créer les en-têtes associés
                    var headersMapping = new Dictionary<string, string>
                    {
                        { "Date", "Date" },
                        { "JO", "JO." },
                        { "Libelle", "Libellé" },
                        { "Reference", "Référence" },
                        { "Debit", "Débit" },
                        { "Credit", "Crédit" },
                    };

                    // Ajouter les en-têtes au tableau PDF
                    var table = new iTextSharp.text.pdf.PdfPTable(headersMapping.Count)
                    {
                        WidthPercentage = 100,
                        SpacingBefore = 5f,
                        SpacingAfter = 5f
                    };

                    // Relative widths, one per header in the dictionary's order. The Lettrage
                    // field of EcritureData has no header here and is not printed.
                    float[] widths = { 1f, 0.40f, 4f, 1.5f, 1f, 1f }; // Date, JO, Libellé, Réference, Débit, Crédit
                    table.SetWidths(widths);

                    for (int i = 0; i < headersMapping.Count; i++)
                    {
                        var header = headersMapping.ElementAt(i);
                        var cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(header.Value, PDFService.m_font_normal))
                        {
                            HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER
                        };
                        table.AddCell(cell);
                    }

                    // Ajouter les lignes du tableau
                    foreach (var item in donnees)
                    {
                        foreach (var header in headersMapping)
                        {
                            // Values are read by reflection using the header key as the property
                            // name; a missing property or a null value gives "".
                            string value = typeof(EcritureData).GetProperty(header.Key)?.GetValue(item)?.ToString() ?? "";

                            // The date is turned into text and parsed back so it can be printed as
                            // dd/MM/yyyy; a null or unparsable date prints as empty.
                            if (header.Key == "Date")
                            {
                                if (DateTime.TryParse(typeof(EcritureData).GetProperty(header.Key)?.GetValue(item)?.ToString(), out DateTime date1))
                                {
                                    value = date1.ToString("dd/MM/yyyy");
                                }
                                else
                                {
                                    value = "";
                                }
                            }

                            table.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(value, PDFService.m_font_normal))
                            {
                                HorizontalAlignment = (header.Key == "Libelle" ? iTextSharp.text.Element.ALIGN_LEFT : iTextSharp.text.Element.ALIGN_CENTER)
                            });
                        }
                    }

                    document.Add(table);

                    // Créer les en-têtes
                    var headersMapping1 = new Dictionary<string, string>
                    {
                        { "Libelle", "Résumé" },
                        { "Solde", "Solde (Db)" },
                        { "Debit", "Débit" },
                        { "Credit", "Crédit" },
                    };

                    // Ajouter les en-têtes au tableau PDF
                    var table1 = new iTextSharp.text.pdf.PdfPTable(headersMapping1.Count)
                    {
                        WidthPercentage = 100,
                        SpacingBefore = 5f,
                        SpacingAfter = 5f
                    };

                    float[] widths1 = { 2f, 1f, 1f, 1f }; // Résumé, Solde, Débit, Crédit
                    table1.SetWidths(widths1);

                    for (int i = 0; i < headersMapping1.Count; i++)
                    {
                        KeyValuePair<string, string> header = headersMapping1.ElementAt(i);
                        var cell = new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(header.Value, PDFService.m_font_normal))
                        {
                            HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER
                        };
                        table1.AddCell(cell);
                    }

                    // Padding in points, applied on the label side and the amount side of the
                    // summary cells.
                    int pt_x = 20;

                    // Outstanding totals are taken from the grid list with the same test as the
                    // detail rows, so they match the printed lines. The side is compared after
                    // uppercasing.
                    decimal debit_non_pointe = m_Ecritures_Comptables.Where(x => (x.Ec_date_let == null || x.Ec_date_let > m_Date_Pointage) && x.Ec_deb_cred.ToUpper() == "D").Sum(x => x.Ec_montant);
                    decimal credit_non_pointe = m_Ecritures_Comptables.Where(x => (x.Ec_date_let == null || x.Ec_date_let > m_Date_Pointage) && x.Ec_deb_cred.ToUpper() != "D").Sum(x => x.Ec_montant);

                    // add tab1
                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("Ecritures non pointées :", PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.LEFT_BORDER, // Bordure verticale
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_LEFT,
                        PaddingLeft = pt_x
                    });
                    // The "Solde (Db)" column is debit minus credit. Example: outstanding D 500
                    // and C 200 → 300.
                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase((debit_non_pointe - credit_non_pointe).ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.NO_BORDER,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                        PaddingRight = pt_x
                    });
                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(debit_non_pointe.ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.NO_BORDER,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                        PaddingRight = pt_x
                    });
                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase(credit_non_pointe.ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.RIGHT_BORDER, // Bordure verticale
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                        PaddingRight = pt_x
                    });

                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("Ecritures pointées :", PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.LEFT_BORDER, // Bordure verticale
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_LEFT,
                        PaddingLeft = pt_x
                    });
                    // Marked totals are the before-date sums plus the on-date sums, so they
                    // include entries that are not in the grid list.
                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase((m_deb_point_init + m_deb_point - m_cred_point_init - m_cred_point).ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.NO_BORDER,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                        PaddingRight = pt_x
                    });
                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase((m_deb_point_init + m_deb_point).ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.NO_BORDER,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                        PaddingRight = pt_x
                    });
                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase((m_cred_point_init + m_cred_point).ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.RIGHT_BORDER, // Bordure verticale
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                        PaddingRight = pt_x
                    });

                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase("Solde du compte :", PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.LEFT_BORDER | iTextSharp.text.Rectangle.BOTTOM_BORDER,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_LEFT,
                        PaddingLeft = pt_x
                    });
                    // Account balance is the outstanding balance plus the marked balance. Example:
                    // outstanding D 500 C 200; marked D 300+200, C 100+50 → marked balance 350,
                    // account 650, debit column 1000, credit column 350.
                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase((debit_non_pointe - credit_non_pointe + m_deb_point_init + m_deb_point - m_cred_point_init - m_cred_point).ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.BOTTOM_BORDER,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                        PaddingRight = pt_x
                    });
                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase((debit_non_pointe + m_deb_point_init + m_deb_point).ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.BOTTOM_BORDER,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                        PaddingRight = pt_x
                    });
                    table1.AddCell(new iTextSharp.text.pdf.PdfPCell(new iTextSharp.text.Phrase((credit_non_pointe + m_cred_point_init + m_cred_point).ToString("N", CultureInfo.CurrentCulture), PDFService.m_font_normal))
                    {
                        Border = iTextSharp.text.Rectangle.BOTTOM_BORDER | iTextSharp.text.Rectangle.RIGHT_BORDER,
                        HorizontalAlignment = iTextSharp.text.Element.ALIGN_RIGHT,
                        PaddingRight = pt_x
                    });

                    document.Add(table1);

                    // The document is closed before reading the stream so the writer has written
                    // the whole file.
                    document.Close();

                    // Récupérer le contenu du fichier PDF
                    byte[] bytes_fichier_pdf = memoryStream.ToArray();

                    // Affiche la boîte de dialogue de téléchargement
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                    return bytes_fichier_pdf;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns without asking when the settings are loaded and disable the email prompt; when
        /// the settings are null, the question is still asked. Only an explicit "no" stops here; a
        /// null answer goes on to the recipient step. Recipients passed in skip the address dialog,
        /// and an empty dialog result or a cancel ends with an info snackbar.
        /// </summary>
        private async Task EnvoyerMail(List<(byte[] Fichier, string NomFichier, string ContentType)> fichiers, List<string>? liste_destinataires = null)
        {
            try
            {
                // tester si le mail doit etre envoyé ou pas
                if (ParametresService.m_Parametres != null && ParametresService.m_Parametres.m_comptabilite_demander_envoi_par_mail == false)
                {
                    return;
                }

                bool? reponse = await UtilService.PoserQuestionBinaire("ENVOYER UN MAIL", "Souhaitez-vous envoyer le fichier exporté par mail ?", yes_message: "OUI", no_message: "NON");
                if (reponse == false)
                {
                    return;
                }

                //Récupérer l'adresse mail du destinataire
                if (liste_destinataires == null || liste_destinataires.Count <= 0)
                {
                    IDialogReference? item;
                    DialogParameters paramDialog = new()
                    {
                        { "Description", new string("Renseigner l'adresse mail du/des destinataires:") },
                    };
                    item = DialogService.Show<DialogRecupMail>("Envoi de l'email", paramDialog);

                    DialogResult result;
                    result = await item.Result;
                    if (!result.Canceled)
                    {
                        // The dialog's data is expected to be a List<string>; an empty list is
                        // handled the same as a cancel.
                        liste_destinataires = (List<string>)result.Data;
                        if (liste_destinataires == null || liste_destinataires.Count <= 0)
                        {
                            Snackbar.Add("Envoi de l'email annulé car aucun destinataire n'a été récupéré.", Severity.Info);
                            Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                            return;
                        }
                    }
                    else
                    {
                        Snackbar.Add("Envoi de l'email annulé par l'utilisateur.", Severity.Info);
                        Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                        return;
                    }
                }

                // Exécuter l'envoi de l'email en arrière plan
                try
                {
                    // Subject and HTML body are fixed text shared by all three exports.
                    var sujet = "Fichier CSV des écritures comptable";
                    var body = @"
                                        <html>
                                        <body>
                                            <p>Madame, Monsieur,</p>
                                            <br />
                                            <p>Veuillez trouver en pièce(s) jointe(s) le(s) fichier(s) d'écritures comptables.</p>
                                            <p>Merci.</p>
                                        </body>
                                        </html>";

                    // A send error is shown here and does not reach the outer handler; the page
                    // still re-renders afterwards.
                    await EmailService.EnvoyerEmailInBackground(liste_destinataires, sujet, body, fichiers);
                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Méthode déclenchée lorsque la date de début est modifiée
        /// </summary>
        private async Task OnStartDateChanged(Tab_EcrituresComptables tab, DateTime? newStartDate)
        {
            try
            {
                if (tab != null)
                {
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Méthode déclenchée lorsque la date de fin est modifiée
        /// </summary>
        private async Task OnEndDateChanged(DateTime? newEndDate)
        {
            // Stores only the date part. A null value throws on .Value, and the error is shown.
            // Entries and totals are not reloaded, so they reflect the previous date until
            // Rafraichir.
            try
            {
                m_Date_Pointage = newEndDate.Value.Date;

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// On focus, calls the JS function selectElement with the picker's id.
        /// </summary>
        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("selectElement", id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Takes the row index from the primary key so the arrow keys continue from the clicked
        /// row, then toggles its mark. GererPointage is async void and is not awaited.
        /// </summary>
        public async void RecordClickHandler(Syncfusion.Blazor.Grids.RecordClickEventArgs<EcritureComptable> args)
        {
            try
            {
                var ecr = args.RowData;

                // Récupérer l'index de la ligne cliquée
                m_index_ligne_selection = await m_grid_ecritures.GetRowIndexByPrimaryKeyAsync(ecr.Ec_id);

                GererPointage(ecr);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Adds "pointé" to rows marked on the pointing date and "pointe_apres" to rows marked
        /// after it; unmarked rows get no class.
        /// </summary>
        private async void RowBound(Syncfusion.Blazor.Grids.RowDataBoundEventArgs<EcritureComptable> args)
        {
            try
            {
                var data = args.Data;
                if (data == null)
                {
                    return;
                }

                if (data.Ec_date_let == m_Date_Pointage.Date)
                {
                    args.Row.AddClass(new[] { "pointé" });
                }
                else if (data.Ec_date_let > m_Date_Pointage)
                {
                    args.Row.AddClass(new[] { "pointe_apres" });
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task InitKeyboardEvents()
        {
            try
            {
                // Registered once while attached: the first render and the bank choice both attach
                // the handlers, in either order, and one detach must give the keys up.
                if (m_dotNetHelper != null) return;
                m_dotNetHelper = DotNetObjectReference.Create(this);
                // Hands the component reference and the "dialog" argument to registerKeyEvents.
                // The JSInvokable methods below are the names script code can call through this
                // reference.
                await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task DisableKeyboardEvents()
        {
            try
            {
                if (m_dotNetHelper != null)
                {
                    // Unregisters first and then disposes the reference; setting it to null lets
                    // InitKeyboardEvents register again.
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                    m_dotNetHelper = null;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
        }

        /// <summary>
        /// Moves the selection up by one row. At index 0, or with an empty view, nothing changes;
        /// selecting a row does not toggle its mark.
        /// </summary>
        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            lock (_lock)
            {
                if (isSelecting) return;
                isSelecting = true;
            }

            try
            {
                var ecritures_comptable = await m_grid_ecritures.GetCurrentViewRecordsAsync();
                if (ecritures_comptable != null && ecritures_comptable.Count > 0)
                {
                    if (m_index_ligne_selection > 0)
                    {
                        m_index_ligne_selection--;

                        await m_grid_ecritures.SelectRowAsync(m_index_ligne_selection);
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }

        /// <summary>
        /// Moves the selection down by one row, stopping at the last one. Example: 10 rows, index 9
        /// stays at 9.
        /// </summary>
        [JSInvokable("FlecheBas_clicked")]
        public async void FlecheBas_clicked()
        {
            lock (_lock)
            {
                if (isSelecting) return;
                isSelecting = true;
            }

            try
            {
                var ecritures_comptable = await m_grid_ecritures.GetCurrentViewRecordsAsync();
                if (ecritures_comptable != null && ecritures_comptable.Count > 0)
                {
                    if (m_index_ligne_selection < ecritures_comptable.Count - 1)
                    {
                        m_index_ligne_selection++;

                        await m_grid_ecritures.SelectRowAsync(m_index_ligne_selection);
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                lock (_lock)
                {
                    isSelecting = false;
                }
            }
        }

        [JSInvokable("FlecheGauche_clicked")]
        public async void FlecheGauche_clicked()
        {
            try
            {
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        [JSInvokable("FlecheDroite_clicked")]
        public async void FlecheDroite_clicked()
        {
            try
            {
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Toggles the mark of the selected row and then moves down one row, so repeated Enter
        /// presses mark consecutive entries. An index past the end of the view throws, and the
        /// error is shown.
        /// </summary>
        [JSInvokable("Enter_Press")]
        public async void Enter_Press()
        {
            try
            {
                if (m_index_ligne_selection >= 0)
                {
                    var ecritures_comptable = await m_grid_ecritures.GetCurrentViewRecordsAsync();
                    if (ecritures_comptable != null && ecritures_comptable.Count > 0)
                    {
                        var ecr = ecritures_comptable[m_index_ligne_selection];

                        // Récupérer l'index de la ligne cliquée
                        m_index_ligne_selection = await m_grid_ecritures.GetRowIndexByPrimaryKeyAsync(ecr.Ec_id);

                        GererPointage(ecr);

                        // FlecheBas_clicked is async void, so this method returns before the move
                        // completes; if another arrow move is still running, the guard drops this
                        // one.
                        FlecheBas_clicked();
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
    }
}
