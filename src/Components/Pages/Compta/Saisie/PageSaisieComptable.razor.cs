#pragma warning disable BL0005
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using ClosedXML.Excel;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Serilog;
using IDialogService = MudBlazor.IDialogService;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Inputs;
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Components.Dialog.Compta.Saisie;
using System.ComponentModel.DataAnnotations;

namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie
{
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    public partial class PageSaisieComptable : ComponentBase, IDisposable
    {
        /// <summary>
        /// listes
        /// </summary>
        List<EcritureComptable> m_Ecritures_Comptables = new();
        /// <summary>
        /// Rows the user removed with SupprimerEcritureSeletionnee. Enregistrer issues a delete by
        /// Ec_id for each of them, except rows on client-centralizer posts, and RazSaisie empties
        /// the list after a save.
        /// </summary>
        List<EcritureComptable> m_Ecritures_Suppr = new();

        /// <summary>
        /// variables objets
        /// </summary>
       
        DateTime m_Date_Debut_Exercice = DateTime.Today;
        /// <summary>
        /// Entry date for every line. VerifLignes copies it into Ec_date_ecr in modes S and G; it
        /// also feeds the AC/FG invoice numbering and the prorata lookup, and it is the ec_date_ecr
        /// parameter of every insert.
        /// </summary>
        DateTime m_Date_Saisie = DateTime.Today;
        EcritureComptable? m_EcrSel = null;
        /// <summary>
        /// Guide chosen in RecupGuide. ChargerGuide builds the rows from its Liste_elem, and
        /// OnCellEdit and Interprete_regle look up the element whose Eg_num_ligne equals a row's
        /// Num_ligne, so in mode G every row is expected to have a matching element.
        /// </summary>
        GuideSaisie? m_Guide_Saisie = null;
        /// <summary>
        /// Journal chosen in RecupJournal or passed in _journalmodif. Its Jc_code is written on
        /// each new line in modes S and M and becomes the default ec_journal of every insert; in
        /// guided mode each line carries its own journal from the guide instead.
        /// </summary>
        JournalComptable? m_journalSelectionne = null;

        /// <summary>
        /// variables simples
        /// </summary>
        decimal m_cred = 0;
        /// <summary>
        /// Running credit and debit totals over the lines that have a poste, set by CalculerSoldes.
        /// For example, debits 500 and credits 200 make AjouterLigne pre-fill the next line with a
        /// credit of 300.
        /// </summary>
        decimal m_deb = 0;
        /// <summary>
        /// Invoice number shared by every AC or FG line of the current entry. Zero means it has not
        /// been computed yet: AjouterLigne and ChargerGuide compute it once, then CalculerNumFG or
        /// a reference clash in VerifLignes replaces it, and RazSaisie resets it to 0.
        /// </summary>
        int m_num_ac_fg = 0;
        /// <summary>
        /// Entry mode: "S" free entry, "G" guided entry, "M" modification. It starts as "S", is set
        /// by ChoixSaisie or by ChargerPage when both modification parameters are given, and picks
        /// branches in almost every handler.
        /// </summary>
        string m_type_saisie = "S";
        string m_titre = "Saisie comptable";
        bool m_cacher_journal = true;
        bool m_cacher_date = true;
        string m_journal_lib_code = "";
        bool m_cacher_colonnes = true;
        /// <summary>
        /// Tag value written into Ec_tag of locked rows. OnCellEdit refuses to edit rows carrying
        /// it, and RowBound colours them with coul_bloq in mode M.
        /// </summary>
        string m_stblocage = "bloc";

        /// <summary>
        /// Date de fin, servira pour focuser le poste comptable à la fin lors d'une modification
        /// </summary>
        public SfDatePicker<DateTime> dt_fin;

        /// <summary>
        /// variable lié à la modification d'écritures
        /// </summary>
        bool m_showCloseIcon;
        /// <summary>
        /// Present when the page is shown inside a MudBlazor dialog. After a successful save in
        /// modification mode, Enregistrer closes that dialog and returns the saved rows instead of
        /// asking whether to continue.
        /// </summary>
        [CascadingParameter] private MudDialogInstance? MudDialog { get; set; }
        /// <summary>
        /// When both _datemodif and _journalmodif are set, ChargerPage skips the mode dialog,
        /// switches to mode "M" and loads the stored entries for that date and journal directly.
        /// </summary>
        [Parameter] public DateTime? _datemodif { get; set; }
        [Parameter] public JournalComptable? _journalmodif { get; set; }

        /// <summary>
        /// variables servant pour l'annulation des requêtes sql
        /// </summary>
        CancellationTokenSource m_cancellationToken;

        BanqueSociete m_banque;
        SfGrid<EcritureComptable>? m_grid_ecritures { get; set; }
        SfNumericTextBox<decimal?>? m_credit_numericBox;

        /// <summary>
        /// objet servant au lock
        /// </summary>
        readonly Object _lock = new();

        bool m_isloading = false;

        /// <summary>
        /// Guards Calcul_prorata so the extra TVA lines are added once per entry, even though
        /// VerifLignes(true) can run several times; RazSaisie clears it for the next entry.
        /// </summary>
        bool m_prorata_deja_calc = false;
        /// <summary>
        /// indique si une rechercher de poste ou client est en cours
        /// </summary>
        bool m_selection_en_cours = false;
        bool m_flag_select_cell = false;
        bool isSelecting;
        /// <summary>
        /// Loading flag whose setter calls StateHasChanged, so each change re-renders at once;
        /// ChargerPage sets it around its whole load sequence.
        /// </summary>
        bool m_isLoading
        {
            get => m_isloading;
            set
            {
                m_isloading = value;
                StateHasChanged();
            }

        }

        /// <summary>
        /// Subscribes to navigation changes so that leaving the page runs FermerPage, then starts
        /// the load. ChargerPage is async void, so initialisation returns before the plan comptable
        /// and the entries are loaded, and its errors are shown inside ChargerPage itself.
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

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Keyboard capture and the grid height script run once, after the first render,
                // because they need the rendered DOM.
                if (firstRender == false)
                    return;
                await InitKeyboardEvents();
                await ResizeGrid();
                await base.OnAfterRenderAsync(firstRender);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }


        /// <summary>
        /// Navigation away from the page cancels pending queries and releases the JavaScript key
        /// hooks through FermerPage.
        /// </summary>
        async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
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
        /// Dispose repeats FermerPage. A second call finds m_cancellationToken already null;
        /// DisableKeyboardEvents then disposes m_dotNetHelper again if it is still referenced.
        /// </summary>
        public async void Dispose()
        {
            // Se désabonner pour éviter les fuites de mémoire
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
        /// Teardown: it unsubscribes from navigation, cancels the current query token unless
        /// already cancelled, disposes it and clears the field, then unregisters the JavaScript key
        /// events.
        /// </summary>
        async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancel is wrapped so that a token source already disposed elsewhere
                        // raises ObjectDisposedException, which is ignored, rather than ending the
                        // teardown.
                        if (m_cancellationToken.IsCancellationRequested == false)
                        {
                            if (m_cancellationToken.Token.IsCancellationRequested == false)
                                m_cancellationToken.Cancel();
                        }

                    }
                    catch (ObjectDisposedException)
                    {
                        // Déjà disposé
                    }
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
        /// Load sequence: a timed cancellation token, then the static plan comptable, then the
        /// start date of the open exercise, then either the modification-mode load or the
        /// mode-choice dialog. m_isLoading stays true until all of it ends, even on failure.
        /// </summary>
        async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                try
                {

                    m_cancellationToken = new();
                    // The token cancels itself after Constantes.m_timeOut_requete seconds, so a
                    // slow query is abandoned instead of blocking the page.
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    await PlanComptable.RecupererPlanComptableStatic(false, DataService, DialogService, m_cancellationToken.Token);
                    await RecupDebutExercice();
                    // Both parameters must be present to enter modification mode; with only one of
                    // them the user goes through ChoixSaisie like a normal entry.
                    if (_datemodif != null && _journalmodif != null)
                    {
                        m_type_saisie = "M";
                        m_Date_Saisie = (DateTime)_datemodif;
                        m_journalSelectionne = _journalmodif;
                        m_journal_lib_code = m_journalSelectionne.Jc_code + " : " + m_journalSelectionne.Jc_intitule;
                        // si une date a été spécifiée alors le paramètre de date et journal n'est pas null
                        await RecupererEcritures();
                    }
                    else
                    {
                        await ChoixSaisie();
                    }

                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            finally
            {
                m_isLoading = false;
            }
        }
        /// <summary>
        /// Calls the page's adjustGridContainerHeight script to size the grid container, then
        /// re-renders so the grid takes the new size.
        /// </summary>
        async Task ResizeGrid()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Reads the start of the exercise whose ec_cloture is null and stores it in
        /// m_Date_Debut_Exercice. It returns today when the query fails or yields null.
        /// </summary>
        async Task<DateTime> RecupDebutExercice()
        {
            DateTime res_date = DateTime.Today;
            try
            {
                string st = "SELECT ec_debut from exercice_comptable where ec_cloture is null";
                // This replaces the token source created in ChargerPage, so FermerPage later
                // cancels this newest one.
                m_cancellationToken = new();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                var dates = await DataService.QueryAsync<DateTime>(st, m_cancellationToken.Token);
                if (dates != null)
                {
                    List<DateTime> ldates = dates.ToList();
                    // With several open exercises the first row returned is kept; with none,
                    // FirstOrDefault gives the default DateTime, so both the result and the field
                    // become that default date.
                    res_date = ldates.FirstOrDefault().Date;
                    m_Date_Debut_Exercice = res_date;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
            return res_date;
        }


        /// <summary>
        /// Shows the mode dialog and branches on the returned code: "G" goes on to guide selection,
        /// "S" and "M" go on to journal selection, and each sets the page title. Any other code
        /// keeps the new m_type_saisie but sets no title and asks for neither a guide nor a
        /// journal.
        /// </summary>
        async Task ChoixSaisie()
        {
            try
            {

                // Key capture is switched off while the dialog is open so page shortcuts do not
                // react to typing inside it; the finally block switches it back on even after an
                // error or the early return.
                await DisableKeyboardEvents();
                var DialogChoix = await DialogService.ShowAsync<DialogChoixSaisieComptable>("Option de saisie comptable");
                var result_type = await DialogChoix.GetReturnValueAsync<string>();
                if (result_type != null)
                {
                    m_type_saisie = result_type;
                    if (m_type_saisie == "G")
                    {
                        m_titre = "SAISIE GUIDEE";
                        m_cacher_journal = false;
                        await RecupGuide();
                    }
                    else if (m_type_saisie == "S")
                    {
                        m_titre = "SAISIE LIBRE";
                        await RecupJournal();
                    }
                    else if (m_type_saisie == "M")
                    {
                        m_titre = "MODIFICATION D'ECRITURES";
                        await RecupJournal();
                    }
                }
                else
                {
                    // Cancelling the mode dialog closes the browser tab, so there is no page state
                    // without a chosen mode.
                    await JSRuntime.InvokeVoidAsync("window.close");           // ferme l'onglet courant

                    return;
                }


                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString());
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }


        /// <summary>
        /// appelé par bouton
        /// </summary>
        /// <returns></returns>
        async Task AjouterLigne()
        {
            try
            {
                int num_ligne = 1;
                EcritureComptable? newEcriture;
                if (m_Ecritures_Comptables == null)
                {
                    m_Ecritures_Comptables = new();
                }

                if (m_Ecritures_Comptables.Count > 0)
                {
                    // The next line number is the highest Num_ligne plus one, so gaps left by
                    // deleted rows are not reused; an empty list starts at 1.
                    num_ligne = m_Ecritures_Comptables.Select(x => x.Num_ligne).Max() + 1;
                }

                await CalculerSoldes();
                // A new line is added only if VerifLignes(false) accepts the current lines: date,
                // posts, labels, single-sided amounts and AC/FG references. The last line may
                // still lack a poste or an amount, so a fresh empty row does not block the next
                // one.
                var ok = await VerifLignes(false);
                if (ok)
                {
                    newEcriture = new EcritureComptable
                    { Num_ligne = num_ligne
                    , Ec_poste = null
                    , Pc_intitule = string.Empty
                    };
                    // Label and reference are copied from the row numbered one below the new
                    // number, so a run of lines repeats the same text. If that number was deleted,
                    // First throws and the error is shown by the catch.
                    newEcriture.Ec_libelle = m_Ecritures_Comptables.Count == 0 ? string.Empty : m_Ecritures_Comptables.Where(x => x.Num_ligne == num_ligne - 1).First().Ec_libelle;
                    newEcriture.Ec_ref = m_Ecritures_Comptables.Count == 0 ? string.Empty : m_Ecritures_Comptables.Where(x => x.Num_ligne == num_ligne - 1).First().Ec_ref;
                    // The new line gets the amount that balances the entry. Debits 500 and credits
                    // 200 give a credit of 300 with no debit; debits 200 and credits 500 give a
                    // debit of 300; equal totals leave both sides null.
                    newEcriture.Ec_montant_credit = m_deb - m_cred > 0 ? (m_deb - m_cred) : null;
                    newEcriture.Ec_montant_debit = m_cred - m_deb > 0 ? (m_cred - m_deb) : null;

                    m_Ecritures_Comptables.Add(newEcriture);
                    if (m_type_saisie != "G")  // si mode guide de saisie alors le journal sera initialise plus bas
                    {
                        newEcriture.Ec_journal = m_journalSelectionne.Jc_code;
                        // In AC and FG journals every line carries the shared invoice number as
                        // its reference. It is computed on the first such line and reused
                        // afterwards; if the computation yields 0, the copied reference stays.
                        if (m_journalSelectionne.Jc_code == "AC" || m_journalSelectionne.Jc_code == "FG")
                        {
                            if (m_num_ac_fg == 0)
                            {
                                await CalculerNumFG();

                            }
                            if (m_num_ac_fg != 0)
                            {
                                newEcriture.Ec_ref = m_num_ac_fg.ToString();
                            }
                        }
                    }
                    StateHasChanged();
                    await m_grid_ecritures.Refresh();
                    // After the refresh, editing opens on the poste cell of the last row, the one
                    // just appended, so the user can type the account at once.
                    await m_grid_ecritures.EditCellAsync(m_Ecritures_Comptables.Count() - 1, "Ec_poste");

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// supprime l'écriture sélectionnée
        /// </summary>
        async void SupprimerEcritureSeletionnee()
        {
            try
            {
                // The row to delete is the grid's selected row index, used directly as an index
                // into m_Ecritures_Comptables, so the grid order is taken to match the list order.
                int index = m_grid_ecritures.SelectedRowIndex;
                if (index < 0 || index > m_Ecritures_Comptables.Count)
                {
                    Snackbar.Add("Suppression de l'écriture sélectionnée annulée. Aucun objet de type 'EcritureComptable' n'a été trouvé.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // Rows that are validated (Ec_date_valid set), lettered (non-blank Ec_lettrage) or
                // on a client-centralizer post cannot be deleted. These are the same conditions
                // that make RecupererEcritures tag a row as locked.
                var ecr = m_Ecritures_Comptables[index];
                if (ecr.Ec_date_valid != null)
                {
                    await MessageService.AfficherMessage("Erreur", "Vous ne pouvez pas supprimer une écriture validée");
                    return;
                }
                if (ecr.Ec_lettrage != null && ecr.Ec_lettrage.Trim().Length > 0)
                {
                    await MessageService.AfficherMessage("Erreur", "Vous ne pouvez pas supprimer une écriture lettrée");

                    return;
                }
                if (ecr.Ec_poste == Parametrage.Poste_client_centralisateur
                    || ecr.Ec_poste.ToString().StartsWith("41100000")
                    || ecr.Ec_poste.ToString().StartsWith("41010000")
                    )
                {
                    await MessageService.AfficherMessage("Erreur", "Vous ne pouvez pas supprimer une écriture centralisateur client");
                    return;
                }
                bool ok = await MessageService.PoserQuestionOuiNon("SUPPRESSION",
                    $"Etes-vous sur de vouloir supprimer la ligne {ecr.Num_ligne} {ecr.Ec_libelle} ayant la " +
                    $"référence '{ecr.Ec_ref}' ?", "Oui", "Non");
                if (ok == false)
                {
                    Snackbar.Add("Vous avez annulé la suppression de l'écriture.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                // The row leaves the grid list but is kept in m_Ecritures_Suppr, so nothing is
                // removed from the database until Enregistrer runs its delete pass.
                m_Ecritures_Comptables.Remove(ecr);
                m_Ecritures_Suppr.Add(ecr);
                await CalculerSoldes();
                await m_grid_ecritures.Refresh();
                Snackbar.Add("Suppression effectuée avec succès.", Severity.Success);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// récupère le journal
        /// </summary>
        /// <returns></returns>
        async Task RecupJournal()
        {
            try
            {
                // Shows the journal picker with key capture off. If it is cancelled, the user goes
                // back to ChoixSaisie, which can in turn close the tab; after a choice, focus
                // moves to the date picker dt_fin so the date can be entered next.
                await DisableKeyboardEvents();
                var DialogChoix = await DialogService.ShowAsync<DialogJournal2>("Selection du journal",
                                                   new DialogOptions()
                                                   {
                                                       BackdropClick = false,
                                                       CloseButton = true,
                                                       MaxWidth = MaxWidth.Medium,
                                                       FullWidth = true
                                                   });

                var result_journal = await DialogChoix.GetReturnValueAsync<JournalComptable>();
                if (result_journal != null)
                {
                    if (result_journal != null)
                    {
                        m_journalSelectionne = result_journal;
                        m_journal_lib_code = m_journalSelectionne.Jc_code + " : " + m_journalSelectionne.Jc_intitule;
                    }
                }
                else
                {
                    await ChoixSaisie();
                }
                StateHasChanged();
                await dt_fin.FocusAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
            finally
            {
                await InitKeyboardEvents();
            }
        }

        /// <summary>
        /// calcule le numéro de facture pour les journaux AC et FG
        /// </summary>
        /// <returns></returns>
        async Task CalculerNumFG()
        {
            try
            {
                // Recomputes the invoice number for AC or FG from m_Date_Saisie and writes it into
                // the reference of every row in that journal. It does nothing in modification mode
                // or when no journal is chosen. DateValueChangeHandler calls it so the number
                // follows a date change.
                if (m_type_saisie != "M" && m_journalSelectionne != null)
                {
                    if (m_journalSelectionne.Jc_code == "AC" || m_journalSelectionne.Jc_code == "FG")
                    {
                        if (m_journalSelectionne.Jc_code == "AC")
                        {
                            m_num_ac_fg = await EcritureComptable.Calculer_num_fac_achat(m_Date_Saisie, DataService, DialogService);
                            foreach (var ecr in m_Ecritures_Comptables.Where(x => x.Ec_journal == "AC").ToList())
                            {
                                ecr.Ec_ref = m_num_ac_fg.ToString();
                            }

                        }
                        else if (m_journalSelectionne.Jc_code == "FG")
                        {
                            m_num_ac_fg = await EcritureComptable.Calculer_num_fac_fg(m_Date_Saisie, DataService, DialogService);
                            foreach (var ecr in m_Ecritures_Comptables.Where(x => x.Ec_journal == "FG").ToList())
                            {
                                ecr.Ec_ref = m_num_ac_fg.ToString();
                            }
                        }
                        await m_grid_ecritures.Refresh();
                    }

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
        }

        async Task DebuterSaisie()
        {
            try
            {
                var dt = m_Date_Saisie;
                // Starts filling only when the grid is empty, which makes a second Enter in the
                // date field harmless: mode S adds a first line, mode G builds the guide's lines,
                // and mode M loads the stored entries.
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count == 0)
                {
                    if (m_type_saisie == "S")
                    {
                        await AjouterLigne();

                    }
                    else if (m_type_saisie == "G")
                    {
                        await ChargerGuide();
                    }
                    else if (m_type_saisie == "M")
                    {
                        await RecupererEcritures();

                    }

                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }

        async Task RecupererEcritures()
        {
            try
            {
                // The whole list is replaced by the entries stored for the selected journal code
                // and m_Date_Saisie.
                m_Ecritures_Comptables = await EcritureComptable.RecupererEcrituresParJournalEtDate(m_journalSelectionne.Jc_code, m_Date_Saisie, DataService, DialogService);
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count == 0)
                {
                    await MessageService.AfficherMessage("Aucune écriture trouvée", "Pas d'écriture trouvée à cette date dans ce journal");
                }
                else
                {

                    // Once entries are loaded, the date picker becomes read-only, so the date
                    // cannot change under rows that were read for it.
                    dt_fin.Readonly = true;
                    int num_ligne = 0;
                    foreach (var item in m_Ecritures_Comptables)
                    {
                        num_ligne++;
                        item.Num_ligne = num_ligne;
                        // Rows are renumbered 1..n in load order, because Num_ligne is the grid's
                        // key and the basis of all line lookups. Validated, lettered and
                        // client-centralizer rows get the lock tag, which OnCellEdit and RowBound
                        // use.
                        if (item.Ec_date_valid != null ||
                            (item.Ec_lettrage != null && item.Ec_lettrage.Trim().Length > 0)
                            )
                        {
                            item.Ec_tag = m_stblocage;  // pour montrer que ce compte ne peut être modifier il va être colorié en bleu
                        }
                        else if (item.Ec_poste == Parametrage.Poste_client_centralisateur
                       || item.Ec_poste.ToString().StartsWith("41100000")
                       || item.Ec_poste.ToString().StartsWith("41010000"))
                        {
                            item.Ec_tag = m_stblocage;  // pour montrer que ce compte ne peut être modifier il va être colorié en bleu
                        }
                        // Temp_Ec_poste holds the typed text of the poste cell; filling it with
                        // the stored post keeps the poste editor in step with Ec_poste.
                        item.Temp_Ec_poste = item.Ec_poste.ToString();
                    }

                    await CalculerSoldes();



                }
                await m_grid_ecritures.Refresh();
                // Editing opens on the first row's poste cell. This also happens when no entry was
                // found, after the message.
                await m_grid_ecritures.EditCellAsync(0, "Ec_poste");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
            finally
            {
                await ResizeGrid();
                StateHasChanged();
            }
        }


        async Task RecupGuide()
        {
            try
            {
                // Asks for a guide and records it with the page title. A cancelled dialog sends
                // the user back to ChoixSaisie, and focus then goes to the date picker so Enter
                // there can start ChargerGuide.
                var DialogChoix = await DialogService.ShowAsync<DialogListeGuideSaisie>("Sélection du guide de saisie",
                                                           new DialogOptions()
                                                           {
                                                               BackdropClick = false,
                                                               CloseButton = true,
                                                           });

                var result_guide = await DialogChoix.GetReturnValueAsync<GuideSaisie>();
                if (result_guide != null)
                {
                    m_Guide_Saisie = result_guide;
                    m_titre = "Saisie guidée : " + m_Guide_Saisie.Gs_libelle;
                }
                else
                {
                    await ChoixSaisie();
                }
                StateHasChanged();
                await dt_fin.FocusAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
        }

        async Task ChargerGuide()
        {
            try
            {
                // Builds one row per guide element, in Liste_elem order, then replays the guide
                // rules on every row. With no guide chosen it asks for one instead and builds
                // nothing, so the next Enter in the date field has to run it again.
                if (m_Guide_Saisie == null)
                {
                    await RecupGuide();
                    return;
                }
                foreach (var elem in m_Guide_Saisie.Liste_elem)
                {
                    // A post value of 0 in the guide means no post is preset. The label comes from
                    // the static plan comptable and throws if the post is absent there. A non-zero
                    // amount becomes a credit when Eg_deb_cred is "C" and a debit when it is "D",
                    // in either letter case.
                    EcritureComptable newE = new EcritureComptable
                    {
                        Num_ligne = elem.Eg_num_ligne
                        ,
                        Ec_journal = elem.Eg_journal
                        ,
                        Ec_poste = elem.Eg_cpt_val == 0 ? null : elem.Eg_cpt_val
                        ,
                        Ec_date_ecr = m_Date_Saisie
                        ,
                        Pc_intitule = elem.Eg_cpt_val == 0 ? null :
                        PlanComptable.liste_plan_comptable_static.Where(x => x.Pc_poste == elem.Eg_cpt_val).First().Pc_intitule
                        ,
                        Ec_libelle = elem.Eg_lib_val
                        ,
                        Ec_ref = elem.Eg_ref_val
                        ,
                        Ec_montant_credit = elem.Eg_mt_val == null || elem.Eg_mt_val == 0 || elem.Eg_deb_cred.ToUpper() != "C" ? null : elem.Eg_mt_val
                        ,
                        Ec_montant_debit = elem.Eg_mt_val == null || elem.Eg_mt_val == 0 || elem.Eg_deb_cred.ToUpper() != "D" ? null : elem.Eg_mt_val
                        ,
                        Temp_Ec_poste = elem.Eg_cpt_val == 0 ? null : elem.Eg_cpt_val.ToString()
                    };

                    m_Ecritures_Comptables.Add(newE);
                    // Guide lines in AC or FG take the shared invoice number as reference. It is
                    // computed from the first such line's journal and reused for all later ones.
                    if (elem.Eg_journal == "AC" || elem.Eg_journal == "FG")
                    {
                        if (m_num_ac_fg == 0)
                        {
                            if (elem.Eg_journal == "AC")
                                m_num_ac_fg = await EcritureComptable.Calculer_num_fac_achat(m_Date_Saisie, DataService, DialogService);
                            if (elem.Eg_journal == "FG")
                                m_num_ac_fg = await EcritureComptable.Calculer_num_fac_fg(m_Date_Saisie, DataService, DialogService);

                        }
                        newE.Ec_ref = m_num_ac_fg.ToString();
                    }
                    else
                    {
                        // A positive Eg_ref_lig with a blank Eg_ref_val copies the reference of
                        // that line, which must already have been built, so a guide can only point
                        // back to an earlier element.
                        if (elem.Eg_ref_lig > 0 && elem.Eg_ref_val.Trim().Length == 0)
                        {
                            // c'est le numéro de ligne
                            newE.Ec_ref = m_Ecritures_Comptables.Where(x => x.Num_ligne == elem.Eg_ref_lig).First().Ec_ref;
                        }
                        else
                        {
                            newE.Ec_ref = elem.Eg_ref_val;
                        }
                    }
                    // When the post code is "V" and the element names a positive client, the row
                    // is redirected to the client-centralizer post with that client; otherwise it
                    // keeps the guide's post value.
                    if (elem.Eg_cpt_code != null && elem.Eg_cpt_code == "V")   // même code que celui appliqué au poste comptable
                    {
                        if (elem.Eg_cli_val != null && elem.Eg_cli_val > 0)
                        {
                            newE.Ec_Client = elem.Eg_cli_val;
                            newE.Ec_poste = Parametrage.Poste_client_centralisateur;
                        }
                        else
                        {
                            newE.Ec_poste = elem.Eg_cpt_val;
                        }
                    }
                }

                // joue les conditions
                foreach (var ecr in m_Ecritures_Comptables)
                {
                    // Each pass recomputes every line after the current one, so over n rows the
                    // later lines are recomputed several times, each time from values filled by
                    // earlier passes.
                    await Interprete_regle(ecr);

                }
                await m_grid_ecritures.Refresh();
                await m_grid_ecritures.EditCellAsync(0, "Ec_poste");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// gère les appels de fonction pour le calcul des règles
        /// </summary>
        /// <returns></returns>
        async Task Interprete_regle(EcritureComptable ecr)
        {

            try
            {
                // For each row numbered after ecr, it fetches the matching guide element. A
                // positive Eg_lib_lig or Eg_ref_lig copies the label or reference of the line it
                // names, and a non-blank Eg_mt_regle is evaluated by Calcul_regle into the debit
                // or credit side chosen by Eg_deb_cred.
                foreach (var rw in m_Ecritures_Comptables.Where(x => x.Num_ligne > ecr.Num_ligne))
                {
                    // First throws when no guide element matches the row number; the catch then
                    // shows the error and the remaining rows of this pass are not processed.
                    var elem = m_Guide_Saisie.Liste_elem.Where(x => x.Eg_num_ligne == rw.Num_ligne).First();
                    if (elem != null)
                    {

                        if (elem.Eg_lib_lig > 0)
                        {
                            rw.Ec_libelle = m_Ecritures_Comptables.Where(x => x.Num_ligne == elem.Eg_lib_lig).First().Ec_libelle;
                        }
                        if (elem.Eg_ref_lig > 0)
                        {
                            rw.Ec_ref = m_Ecritures_Comptables.Where(x => x.Num_ligne == elem.Eg_ref_lig).First().Ec_ref;
                        }
                        // The rule result is written into one side and the other side is left as
                        // it was, so a row may carry both amounts until CellSavedHandler or
                        // VerifLignes deals with it.
                        if (!string.IsNullOrEmpty(elem.Eg_mt_regle) && elem.Eg_mt_regle.Trim().Length > 0)
                        {
                            if (elem.Eg_deb_cred.ToUpper() == "D")  // enfonction de D ou C
                            {
                                rw.Ec_montant_debit = await Calcul_regle(elem.Eg_mt_regle);
                            }
                            else
                            {
                                rw.Ec_montant_credit = await Calcul_regle(elem.Eg_mt_regle);
                            }
                        }
                    }
                }
                // calcul  les soldes débit et crédit pour voir si tout est équilibré
                await CalculerSoldes();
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
        /// Evaluates a guide amount rule against the current rows. A plain line number returns that
        /// line's amount. Otherwise the rule is read left to right: line numbers joined by "+", "-"
        /// or "A" (a range), with "%", "/" or ":" followed by a rate applied to the running result.
        /// Problems are reported and give 0 or the partial result.
        /// </summary>
        async Task<decimal> Calcul_regle(string regle)
        {
            decimal res = 0;
            try
            {
                bool b_p = false;
                try
                {
                    // This probe only tells whether the whole rule is an integer; the parsed value
                    // is not kept.
                    int res_p = Convert.ToInt32(regle);
                    b_p = true;
                }
                catch (Exception) { }

                if (regle.Length == 1 || b_p == true)
                {
                    if (char.IsNumber(regle, 0))
                    {
                        int ligne = Convert.ToInt32(regle);
                        // FirstOrDefault yields null when no row has this number, and reading
                        // Ec_montant_credit on it then throws into the outer catch, which returns
                        // the current result of 0.
                        if (m_Ecritures_Comptables.Where(x => x.Num_ligne == ligne).FirstOrDefault().Ec_montant_credit != null ||
                            m_Ecritures_Comptables.Where(x => x.Num_ligne == ligne).FirstOrDefault().Ec_montant_debit != null)
                        {
                            if (m_Ecritures_Comptables.Where(x => x.Num_ligne == ligne).FirstOrDefault().Ec_montant_credit != null)
                            {
                                res = (decimal)m_Ecritures_Comptables.Where(x => x.Num_ligne == ligne).FirstOrDefault().Ec_montant_credit;
                            }
                            else
                            {
                                res = (decimal)m_Ecritures_Comptables.Where(x => x.Num_ligne == ligne).FirstOrDefault().Ec_montant_debit;
                            }
                        }


                    }
                    else        // sinon pb
                    {
                        await MessageService.AfficherMessage("Erreur", "Impossible d'interpreter " + regle.ToString());
                        return 0;
                    }
                }
                else             // sinon on itérer '+' et 'A'
                {
                    string s_op;
                    string operateur = "";
                    int num_l = 0, numdeb = 0;
                    bool op_trouve = false, giv_trouv = false;
                    EcritureComptable? lgne;
                    s_op = regle.Substring(0, 1);
                    for (int i = 0; i < regle.Length; i++)
                    {
                        op_trouve = false;
                        giv_trouv = false;
                        // For "A", numdeb takes the last line number read, which becomes the
                        // exclusive lower bound of the range summed when the number after "A" is
                        // reached.
                        if (s_op == "+" || s_op == "-" || s_op.ToUpper() == "A")
                        {
                            op_trouve = true;
                            operateur = s_op;
                            if (s_op.ToUpper() == "A")
                            {
                                numdeb = num_l;
                            }
                        }
                        else if (s_op == "%" || s_op == "/" || s_op == ":")      // pourcentage
                        {
                            giv_trouv = true;
                        }
                        else
                        {
                            operateur = regle.Substring(i, 1);
                        }
                        // The current character becomes s_op, and the loops below append the
                        // digits or rate characters that follow it. That is why a multi-digit line
                        // number such as 12 is read whole.
                        s_op = regle.Substring(i, 1);
                        bool first = false;
                        // The first character is always read as a line number and its amount seeds
                        // res; on a line with both sides set the debit is taken here, whereas the
                        // "+" and "-" branches take the credit first.
                        if (i == 0)
                        {
                            first = true;
                            op_trouve = true;
                        }
                        if (op_trouve == true)  // numero de ligne au premier tour initiale ou envoi de lettre '+' 'A'
                        {
                            // c'est un / des nombres
                            int i_t = i;
                            while (((i_t + 1) < regle.Length) && char.IsDigit(regle.Substring(i_t + 1, 1).ToCharArray()[0]))
                            {
                                i_t++;              // on boucle pour voir si c'est un numéro de ligne
                                i++;
                                s_op += regle.Substring(i, 1);
                            }
                            // c'est donc le numéro de la ligne
                            num_l = Convert.ToInt32(s_op);
                            lgne = m_Ecritures_Comptables.Where(x => x.Num_ligne == num_l).FirstOrDefault();
                            // Convert.ToInt32 above runs outside this try, so a non-numeric first
                            // symbol throws into the outer catch rather than reaching this
                            // FormatException handler.
                            if (first == true)
                            {
                                try
                                {
                                    if (lgne != null)
                                    {
                                        if (lgne.Ec_montant_debit != null || lgne.Ec_montant_credit != null)
                                        {
                                            if (lgne.Ec_montant_debit != null)
                                                res = (decimal)lgne.Ec_montant_debit;
                                            else if (lgne.Ec_montant_credit != null)
                                                res = (decimal)lgne.Ec_montant_credit;

                                        }
                                    }
                                }
                                catch (FormatException)
                                {
                                    await MessageService.AfficherMessage("ERREUR", "Le Guide de saisie n'a pas un bon format ! Premier élément de la règle non numéric.");
                                    await JSRuntime.InvokeVoidAsync("window.close");      // ferme l'onglet courant
                                    return 0;
                                }
                            }
                            if (operateur == "+")
                            {
                                if (lgne.Ec_montant_debit == null && lgne.Ec_montant_credit == null)
                                {
                                    continue;
                                }
                                res = res + ((lgne.Ec_montant_credit == null)
                                                     ? (decimal)lgne.Ec_montant_debit
                                                     : (decimal)lgne.Ec_montant_credit);

                            }
                            else if (operateur == "-")
                            {
                                if (lgne.Ec_montant_debit == null && lgne.Ec_montant_credit == null)
                                {
                                    continue;
                                }
                                res = res - ((lgne.Ec_montant_credit == null)
                                                     ? (decimal)lgne.Ec_montant_debit
                                                     : (decimal)lgne.Ec_montant_credit);
                            }
                            else if (operateur.ToUpper() == "A")
                            {
                                res = res + (decimal)m_Ecritures_Comptables.Where(x => x.Num_ligne > numdeb && x.Num_ligne <= num_l).Sum(x => x.Ec_montant_credit)
                                          + (decimal)m_Ecritures_Comptables.Where(x => x.Num_ligne > numdeb && x.Num_ligne <= num_l).Sum(x => x.Ec_montant_debit);
                            }
                        }
                        else if (giv_trouv == true)  // c'est donc une opération avec le pourcentage
                        {
                            // on lit la valeur jusqu'au prochain '+' ou '-'
                            int i_t = i;
                            // The rate runs up to the next "+" or "-" or the end of the rule; a
                            // dot is replaced by a comma before Convert.ToDecimal parses it with
                            // the current culture.
                            while (((i_t + 1) < regle.Length) && (
                                (regle.Substring(i_t + 1, 1) != "+" && regle.Substring(i_t + 1, 1) != "-"))
                                )
                            {
                                i_t++;
                                i++;
                                s_op += regle.Substring(i, 1);
                            }
                            // on fait donc l'opération type
                            if (operateur == "%")
                            {

                                // "%" takes a percentage of the running result: 1000 with "%20"
                                // gives 200.00, rounded to 2 decimals with halves away from zero.
                                res = Math.Round(res * Convert.ToDecimal(s_op.Replace(".", ",")) / 100, 2, MidpointRounding.AwayFromZero);
                            }
                            else if (operateur == "/")
                            {

                                // "/" takes the share of a rate-inclusive amount due to the rate:
                                // 1200 with "/20" gives 1200 x 0.20 / 1.20 = 200.00.
                                res = Math.Round((res * Convert.ToDecimal(s_op.Replace(".", ",")) / 100) / (1 + (Convert.ToDecimal(s_op.Replace(".", ",")) / 100)), 2, MidpointRounding.AwayFromZero);
                            }
                            else if (operateur == ":")
                            {

                                // ":" removes a rate from an inclusive amount: 1200 with ":20"
                                // gives 1200 / 1.20 = 1000.00.
                                res = Math.Round(res / (1 + (Convert.ToDecimal(s_op.Replace(".", ",")) / 100)), 2, MidpointRounding.AwayFromZero);
                            }
                            else
                            {
                                // An operator other than %, / or : at this point stops the
                                // evaluation, reports it and closes the browser tab, so a
                                // malformed guide cannot be used.
                                await MessageService.AfficherMessage("Erreur", "opérateur inconnu : " + operateur + "\nAnnulation...");
                                await JSRuntime.InvokeVoidAsync("window.close");      // ferme l'onglet courant
                                return 0;
                            }
                        }
                    }


                }





                return res;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return res;
            }
        }


        /// <summary>
        /// recalcule les lignes suivantes selon les règles du guide
        /// </summary>
        /// <param name="ecr"></param>
        /// <returns></returns>
        async Task TraiterAutresLignes(EcritureComptable ecr, string column_name)
        {
            try
            {
                // Called after each saved cell in guided mode: the rows after the edited one are
                // recomputed from the guide, whatever column was changed.
                await Interprete_regle(ecr);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// permet de recalculer les soldes debit et crédit
        /// </summary>
        /// <returns></returns>
        async Task CalculerSoldes()
        {
            try
            {
                // Only rows with a poste count. Sum over nullable decimals skips nulls and gives 0
                // for an empty set, so the cast always gets a value. A half-filled trailing row
                // without a post does not change the totals.
                m_cred = (decimal)m_Ecritures_Comptables.Where(x => x.Ec_poste != null).Sum(x => x.Ec_montant_credit);
                m_deb = (decimal)m_Ecritures_Comptables.Where(x => x.Ec_poste != null).Sum(x => x.Ec_montant_debit);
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
        /// Adds "TVA NON RECUPERABLE" lines when the prorata option is "O" or the company type is
        /// "station". It runs once per entry and never in mode M. It returns false only when an
        /// exception is caught, which makes VerifLignes refuse the save.
        /// </summary>
        async Task<bool> Calcul_prorata()
        {
            try
            {
                if (m_prorata_deja_calc == false && m_type_saisie != "M")
                {
                    if (Parametrage.m_parametrage.Param_option_prorata_tva == "O" || Societe.Societe_en_cours.Soc_type_societe == "station")
                    {
                        decimal tva = 0;
                        int poste = 0, poste_charge = 0;
                        string jo = "FG", refer = "";
                        foreach (var item in m_Ecritures_Comptables)
                        {
                            if (item.Ec_poste != null)
                            {
                                // Lines on posts 44566200 or 44562100 are summed into tva, debits
                                // added and credits subtracted; poste keeps the post of the last
                                // such line.
                                if (item.Ec_poste == 44566200 || item.Ec_poste == 44562100)
                                {
                                    poste = (int)item.Ec_poste;
                                    foreach (var item_charge in m_Ecritures_Comptables)
                                    {
                                        if (item_charge.Num_ligne < item.Num_ligne)
                                        {
                                            // Scans the rows before the matched line for a post
                                            // whose text starts with "6" or "709", keeping the
                                            // last one found with its journal and reference.
                                            if (item_charge.Ec_poste.ToString().Substring(0, 1) == "6" || item_charge.Ec_poste.ToString().Substring(0, 3) == "709")
                                            {
                                                poste_charge = (int)item_charge.Ec_poste;
                                                jo = item_charge.Ec_journal;
                                                refer = item_charge.Ec_ref;
                                            }
                                        }
                                    }
                                    if (item.Ec_montant_debit != null)
                                    {
                                        tva += (decimal)item.Ec_montant_debit;
                                    }
                                    else
                                    {
                                        tva -= (decimal)item.Ec_montant_credit;
                                    }
                                }
                            }
                        }

                        // The target post, journal and reference are then taken from the first row
                        // in the whole list whose post starts with "6" or "709", replacing what
                        // the earlier scan found.
                        if (poste != 0)
                        {
                            foreach (var item_charge in m_Ecritures_Comptables)
                            {
                                if (item_charge.Ec_poste != null)
                                {
                                    if (item_charge.Ec_poste.ToString().Substring(0, 1) == "6" || item_charge.Ec_poste.ToString().Substring(0, 3) == "709")
                                    {
                                        poste_charge = (int)item_charge.Ec_poste;
                                        jo = item_charge.Ec_journal;
                                        refer = item_charge.Ec_ref;
                                        break;
                                    }
                                }
                            }
                            if (tva != 0)
                            {
                                // The prorata is an integer percentage obtained for the entry
                                // date. With tva 200 and prorata 80: calcul = 160.00 (rounded to 2
                                // decimals, halves away from zero) and reste = 40.
                                int prorata = await EcritureComptable.Calcul_prorata(m_Date_Saisie, DataService, DialogService);
                                decimal deci = prorata;
                                decimal calcul = Math.Round((deci / 100) * tva, 2, MidpointRounding.AwayFromZero);
                                decimal reste = (tva - calcul);
                                if (reste != 0 && poste_charge != 0)
                                {
                                    EcritureComptable? ecr = null;
                                    // The trailing empty row that AjouterLigne leaves is reused
                                    // for the TVA line when it has no poste; otherwise a new row
                                    // is appended. The charge row below is always appended.
                                    if (m_Ecritures_Comptables.Last().Ec_poste != null)
                                    {
                                        ecr = new();
                                        m_Ecritures_Comptables.Add(ecr);
                                    }
                                    else
                                    {
                                        ecr = m_Ecritures_Comptables.Last();
                                    }
                                    ecr.Ec_poste = poste;
                                    ecr.Ec_libelle = "TVA NON RECUPERABLE";
                                    ecr.Ec_ref = refer;
                                    ecr.Ec_date_ecr = m_Date_Saisie;
                                    ecr.Ec_journal = jo;
                                    if (reste > 0)
                                    {
                                        ecr.Ec_montant_credit = reste;
                                    }
                                    else
                                    {
                                        ecr.Ec_montant_debit = -reste;
                                    }
                                    // The two lines mirror each other. With reste 40, the TVA post
                                    // gets a credit of 40 and the charge post a debit of 40; a
                                    // negative reste swaps the sides, so the entry stays balanced.
                                    EcritureComptable ecr_charge = new();
                                    m_Ecritures_Comptables.Add(ecr_charge);
                                    ecr_charge.Ec_poste = poste_charge;
                                    ecr_charge.Ec_libelle = "TVA NON RECUPERABLE";
                                    ecr_charge.Ec_ref = refer;
                                    ecr_charge.Ec_date_ecr = m_Date_Saisie;
                                    ecr_charge.Ec_journal = jo;
                                    if (reste > 0)
                                    {
                                        ecr_charge.Ec_montant_debit = reste;
                                    }
                                    else
                                    {
                                        ecr_charge.Ec_montant_credit = -reste;
                                    }

                                }
                            }
                            // The flag is set whenever a TVA post was found, even when tva nets to
                            // 0 or no charge post exists, so the check is not repeated for this
                            // entry.
                            m_prorata_deja_calc = true;
                            StateHasChanged();
                            await m_grid_ecritures.Refresh();

                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Validates the rows and returns true when they may go on. With avantEnregistrement true
        /// it also requires balance and applies the prorata. Line errors are collected into one
        /// message rather than stopping at the first; a reference clash returns false at once after
        /// renumbering.
        /// </summary>
        async Task<bool> VerifLignes(bool avantEnregistrement)
        {
            string st_err = "";
            try
            {

                bool _err = false;

                // The date check comes first. Modes S and G then stamp every row with the entry
                // date and ask VerificationComptable whether the entries already exist, stopping
                // on either refusal.
                if (!await VerificationComptable.VerifierDate(m_Date_Saisie, DataService, DialogService)) return false;
                if (m_type_saisie == "S" || m_type_saisie == "G")
                {
                    foreach (var ecr in m_Ecritures_Comptables)
                    {
                        ecr.Ec_date_ecr = m_Date_Saisie;
                    }
                    if (!await VerificationComptable.VerifierExistenceEcriture(m_Ecritures_Comptables, DataService, DialogService))
                    {
                        return false;
                    }
                }

                // The plan comptable is reloaded under a fresh timed token before each check, so
                // the post-existence test reads a current list.
                m_cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                await PlanComptable.RecupererPlanComptableStatic(false, DataService, DialogService, m_cancellationToken.Token);

                // vérifier les codes des plan comptables
                bool bstop = false;
                bool ref_existe_deja = false;
                string joref = "";
                string refexiste = "";
                foreach (var item in m_Ecritures_Comptables)
                {
                    // A post must exist and have exactly 8 digits. The row with the highest
                    // Num_ligne is exempt, so the empty row just added for typing does not block
                    // validation or AjouterLigne.
                    if (item.Ec_poste == null || item.Ec_poste.ToString().Trim().Length != 8)
                    {
                        if (item.Num_ligne < m_Ecritures_Comptables.Select(x => x.Num_ligne).Max())
                        {

                            st_err += "\nErreur numero de compte: longueur doit etre égale à 8 ! Compte: " +
                                    item.Ec_poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();

                            _err = true;
                        }
                    }
                    else
                    {
                        var rw = PlanComptable.liste_plan_comptable_static.Where(x => x.Pc_poste == item.Ec_poste).FirstOrDefault();
                        if (rw == null)
                        {
                            st_err += "\nErreur numero de compte inexistant au plan comptable :  Compte: " +
                                        item.Ec_poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();

                            _err = true;
                        }
                    }
                    // Rows on a client-centralizer post (the configured post, or text starting
                    // 41100000 or 41010000) must name a client, since Enregistrer also writes a
                    // client entry for them.
                    if (item.Ec_poste == Parametrage.Poste_client_centralisateur
                        || item.Ec_poste.ToString().StartsWith("41100000")
                        || item.Ec_poste.ToString().StartsWith("41010000")
                        )
                    {
                        if (item.Ec_Client == null)
                        {
                            st_err += "\nErreur poste centralisateur sans client attribué :  Compte: " +
                                    item.Ec_poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();

                            _err = true;

                        }
                    }
                    // The label must be non-empty and, once trimmed, at least
                    // EcritureComptable.Longueur_min_libelle characters long; this applies to
                    // every row, the last one included.
                    if (string.IsNullOrEmpty(item.Ec_libelle))
                    {
                        st_err += "\nLibellé vide :  Compte: " +
                                           item.Ec_poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();

                        _err = true;
                    }
                    else if (item.Ec_libelle.Trim().Length < EcritureComptable.Longueur_min_libelle)
                    {
                        st_err += "\nLibellé trop court :  Compte: " +
                                            item.Ec_poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();

                        _err = true;
                    }
                    // Exactly one side must hold an amount. A row with neither is allowed only
                    // when it is the highest-numbered row; a row with both is always an error.
                    if (item.Ec_montant_credit == null && item.Ec_montant_debit == null)
                    {
                        if (item.Num_ligne < m_Ecritures_Comptables.Select(x => x.Num_ligne).Max())
                        {
                            st_err += "\nDébit et crédit nuls :  Compte: " +
                                    item.Ec_poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                            _err = true;
                        }
                    }
                    else
                    {
                        if (item.Ec_montant_debit != null && item.Ec_montant_credit != null)
                        {
                            st_err += "\nDébit et crédit  non nuls , un seul doit être assigné :  Compte: " +
                                     item.Ec_poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                            _err = true;
                        }
                    }
                    // In modes S and G, each AC or FG row's reference is looked up among AC and FG
                    // entries not yet tied to an exercise (ec_exo_cpt null); a match marks a clash
                    // for that reference.
                    if (m_type_saisie != "M" && item.Ec_journal!= null)
                    {
                        if (item.Ec_journal == "FG" || item.Ec_journal == "AC")
                        {
                            string st_ref = "select * from ecriture_comptable where ec_ref=@refer "
                                + "  and ec_exo_cpt is null and (ec_journal='AC' or "
                                + " ec_journal='FG' )";
                            var refs = await DataService.QueryAsync<EcritureComptable>(st_ref, new { refer = item.Ec_ref });
                            if (refs != null)
                            {
                                List<EcritureComptable> lcpts = refs.ToList();
                                if (lcpts.Count() > 0)
                                {
                                    ref_existe_deja = true;
                                    joref = item.Ec_journal;
                                    refexiste = item.Ec_ref;
                                }
                            }
                        }
                    }
                }
                // On a clash, a new invoice number is computed for the clashing journal and
                // written over every row holding the old reference. The user is told the new
                // number and must validate again, so this call returns false.
                if (ref_existe_deja == true)
                {
                    await MessageService.AfficherMessage("Référence existante", "La référence affichée existe déjà ! Une nouvelle référence va être calculée, vous devrez revalider...");


                    if (joref == "AC")
                    {

                        m_num_ac_fg = await EcritureComptable.Calculer_num_fac_achat(m_Date_Saisie, DataService, DialogService);

                    }
                    else if (joref == "FG")
                    {
                        m_num_ac_fg = await EcritureComptable.Calculer_num_fac_fg(m_Date_Saisie, DataService, DialogService);
                    }

                    foreach (var ecr in m_Ecritures_Comptables)
                    {
                        if (ecr.Ec_ref == refexiste)
                        {
                            ecr.Ec_ref = m_num_ac_fg.ToString();
                        }
                    }
                    await MessageService.AfficherMessage("Modification référence", "Nouvelle référence a noter : " + m_num_ac_fg.ToString());
                    await m_grid_ecritures.Refresh();
                    return false;
                }

                // Before saving, the debit and credit totals must be equal; then, if no line error
                // was found, Calcul_prorata may append its balanced TVA lines, and its failure
                // blocks the save.
                if (avantEnregistrement == true)
                {
                    // Vérifie que la somme des débits est égale à la somme des crédits
                    await CalculerSoldes();
                    if (m_cred != m_deb)
                    {
                        await MessageService.AfficherMessage("PROBLEME EQUILIBRE ECRITURES", "Ecritures non équilibrées ... Le cumul  Crédit :" + m_cred.ToString() + " est différent du cumul Débit : " + m_deb.ToString() + "  ! " +
                                       "\nDifférence =" + (m_deb - m_cred).ToString());
                        return false;
                    }

                    // Vérifie si les postes utilisés correspondent à des postes affectés a un prorata
                    // s'ils le sont calcul le montant de la tva non récupérable et l'ajoute

                    if (_err == false && await Calcul_prorata() == false)
                    {
                        await MessageService.AfficherMessage("Probleme dans le calcul du prorata de tva", "Probleme dans le calcul du prorata de tva");
                        return false;
                    }

                }
                // Collected line errors are shown together, one per line, and the save is refused.
                if (_err == true)
                {

                    await MessageService.AfficherMessage("ERREURS DETECTEES", st_err);
                    return false;
                }

                // si pas d'erreur on continue
                return true;
            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", st_err + "\n" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        ///  enregsitre les écritures comptables
        /// </summary>
        /// <returns></returns>
        async Task<bool> Enregistrer()
        {
            try
            {

                // Save path: it needs a user and at least one row, asks for confirmation, checks
                // balance, runs VerifLignes(true), and only then writes. Each refusal returns
                // false with a message and writes nothing.
                if (UtilisateurService.utilisateur == null)
                {
                    Snackbar.Add("Aucun utilisateur n'a été trouvé. Merci de vous connecter.", Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count() == 0)
                {
                    Snackbar.Add("Aucune ligne n'est à enregistrer", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;

                }

                var message = "Etes-vous sur de vouloir enregistrer ces écritures " +
                    $"dans le journal {m_journal_lib_code} au {m_Date_Saisie.ToShortDateString()} ?";
                // The confirmation names the journal label and the date, so the user sees where
                // the rows will be written.
                var ok = await MessageService.PoserQuestionOuiNon("ENREGISTREMENT", message, "Oui", "Non");
                if (ok == false)
                {
                    Snackbar.Add("Vous avez annulé l'enregistrement.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;

                }
                else
                {
                    // Balance is checked here before VerifLignes(true), which checks it again
                    // after its own work.
                    await CalculerSoldes();
                    if (m_deb != m_cred)

                    {
                        await MessageService.AfficherMessage("Erreur", "Ecritures non équilibrées ,enregistrement annulé");
                        return false;
                    }
                    bool ok_insert = await VerifLignes(true);
                    if (ok_insert == false)
                    {
                        return false;
                    }

                    // ec_date_piece is bound to the same @ec_date_ecr parameter, so the document
                    // date equals the entry date.
                    var st_gene = $"insert into ecriture_comptable  (ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle, " +
                   "ec_ref,ec_montant,ec_deb_cred,ec_lettrage,ec_date_let,ec_util, " +
                   "ec_date_util,ec_exo_cpt,ec_ag,ec_lt,ec_date_valid,ec_num_ecr,ec_date_piece ) values " +
                    "(@ec_poste,@ec_date_ecr,@ec_journal,@ec_code_ana,@ec_libelle, " +
                    "@ec_ref,@ec_montant,@ec_deb_cred,@ec_lettrage,@ec_date_let,@ec_util, " +
                    "@ec_date_util,@ec_exo_cpt,@ec_ag,@ec_lt,@ec_date_valid,@ec_num_ecr,@ec_date_ecr )";

                    // Second insert used for rows on client posts: the same values keyed by
                    // ec_client, written into ecriture_client in the same transaction.
                    var st_client = $"insert into ecriture_client  (ec_client,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle, " +
                  "ec_ref,ec_montant,ec_deb_cred,ec_lettrage,ec_date_let,ec_util, " +
                  "ec_date_util,ec_exo_cpt,ec_ag,ec_lt,ec_date_valid ) values " +
                   "(@ec_client,@ec_date_ecr,@ec_journal,@ec_code_ana,@ec_libelle, " +
                   "@ec_ref,@ec_montant,@ec_deb_cred,@ec_lettrage,@ec_date_let,@ec_util, " +
                   "@ec_date_util,@ec_exo_cpt,@ec_ag,@ec_lt,@ec_date_valid )";
                    /* il n'est pas ici pertinent de modifier le code analytique vu la limitation d'écran de saisie..donc pas de possibilité de modifier cette variable 
                     donc le code Ec_Code_Ana = @ec_code_ana 
                      a été enlevé (semblable pour le tiers) 
                    */
                    string st_update_gene = "update ecriture_comptable set ec_poste=@ec_poste,ec_libelle=@ec_libelle,ec_ref=@ec_ref," +
                               "ec_montant=@ec_montant,ec_deb_cred=@ec_deb_cred" +
                               "  where ec_id = @ec_id ";

                    var st_delete = " delete from  ecriture_comptable where ec_id=@ec_id";


                    // In guided mode the default journal is an empty string and each row's own
                    // Ec_journal is used; in the other modes every row goes to the selected
                    // journal.
                    string journal = "";
                    if (m_type_saisie != "G")
                    {
                        journal = m_journalSelectionne.Jc_code;
                    }

                    // collecte des paramètres communs à toutes les insertions 
                    var params_sql = new Dictionary<string, object>
                    {
                        { "ec_journal", journal },
                        { "ec_date_ecr", m_Date_Saisie },
                        { "ec_ag", null },
                        { "ec_poste", null },
                        { "ec_code_ana", null },
                        { "ec_libelle", null },
                        { "ec_ref", null },
                        { "ec_montant", null },
                        { "ec_deb_cred", null },
                        { "ec_lettrage" , null},
                        { "ec_date_let", null},
                        { "ec_util" , UtilisateurService.utilisateur.util_site_id},
                        { "ec_date_util", DateTime.Now},
                        { "ec_exo_cpt", null },
                        { "ec_lt", null },
                        { "ec_date_valid", null },
                        { "ec_num_ecr", null },
                        { "pc_intitule", null },
                        { "ec_client", null},
                        { "ec_id", null}

                    };

                    // Modes S and G get one new entry number from Calculer_num_ecriture_Ec_ag,
                    // shared by every row inserted in this save; mode M leaves ec_ag null.
                    int ec_ag = 0;
                    if (m_type_saisie == "S" || m_type_saisie == "G")    // Si saisie ou saisie guidé alors on met à jour le numéro d'écriture car nouvelle écriture
                    {

                        int tmp_ec_ag = await EcritureComptable.Calculer_num_ecriture_Ec_ag(DataService, DialogService);
                        ec_ag = tmp_ec_ag;
                        params_sql["ec_ag"] = ec_ag;

                    }

                    // One dictionary is reused for every statement. Each row overwrites poste,
                    // label, ref, amount and side, and in guided mode the journal when the row has
                    // one; ec_client and ec_id keep the last value set until another row changes
                    // them.
                    m_cancellationToken = new();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    // All inserts, updates and deletes run in one transaction that is committed
                    // after the delete pass; any exception rolls it back in the catch.
                    await DataService.BeginTransactionAsync();
                    foreach (var ecr in m_Ecritures_Comptables)
                    {
                        // Rows missing a poste, a label or both amounts are skipped when untagged
                        // or locked, which drops the trailing empty row; a row with another tag is
                        // not skipped here.
                        if ((ecr.Ec_poste == null || ecr.Ec_libelle.Trim().Length == 0 ||
                        (ecr.Ec_montant_credit == null && ecr.Ec_montant_debit == null)) && (ecr.Ec_tag == null || ecr.Ec_tag == m_stblocage))
                        {
                            continue;
                        }
                        // on alimente 
                        params_sql["ec_poste"] = ecr.Ec_poste; ;
                        if (ecr.Ec_journal.Trim().Length > 0 && m_type_saisie == "G")
                        {
                            params_sql["ec_journal"] = ecr.Ec_journal; ;
                        }
                        params_sql["ec_libelle"] = ecr.Ec_libelle;
                        params_sql["ec_ref"] = ecr.Ec_ref;

                        // Amount and side come from the row's own Ec_montant and Ec_deb_cred
                        // values rather than directly from the debit and credit columns.
                        params_sql["ec_montant"] = ecr.Ec_montant;
                        params_sql["ec_deb_cred"] = ecr.Ec_deb_cred;
                        var ec_id = ecr.Ec_id;
                        // Ec_id 0 marks a row not yet stored, which is inserted; any other id is
                        // an existing entry to update.
                        if (ec_id == 0)  // c'est une saisie simple
                        {
                            // création d'une nouvelle ligne
                            await DataService.ExecuteAsync(st_gene, cts: m_cancellationToken.Token, param: params_sql, transaction: DataService.m_currentTransaction);
                            // A client-centralizer row also gets an ecriture_client insert.
                            // Without a client the whole transaction is rolled back and the save
                            // stops, although VerifLignes should already have refused such a row.
                            if (ecr.Ec_poste == Parametrage.Poste_client_centralisateur
                                    || ecr.Ec_poste == 41110000
                                    || ecr.Ec_poste == 41100000
                                    || ecr.Ec_poste == 41010000
                                    )
                            {
                                if (ecr.Ec_Client == null)
                                {
                                    DataService.RollbackTransaction();
                                    await MessageService.AfficherMessage("Problème centralisateur!", "Compte centralisateur trouvé sans compte client");
                                    return false;

                                }
                                params_sql["ec_client"] = ecr.Ec_Client;

                                // on ajoute une écriture client
                                await DataService.ExecuteAsync(st_client, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                            }
                        }
                        else  // c'est une modif
                        {
                            // Existing rows are updated only when neither validated nor lettered
                            // and not on a client-centralizer post; the update changes poste,
                            // label, reference, amount and side.
                            if (ecr.Ec_date_valid == null)     // déjà validée, pas de modif
                            {
                                if (ecr.Ec_lettrage == null || ecr.Ec_lettrage.Trim() == "")        // déjà lettré, pas de modif
                                {
                                    if (ecr.Ec_poste == Parametrage.Poste_client_centralisateur
                                        || ecr.Ec_poste == 41110000
                                        || ecr.Ec_poste == 41100000
                                        || ecr.Ec_poste == 41010000
                                        ) continue;  // on ne met pas à jour le poste 411 client 
                                    params_sql["ec_id"] = ecr.Ec_id;
                                    await DataService.ExecuteAsync(st_update_gene, cts: m_cancellationToken.Token, param: params_sql, transaction: DataService.m_currentTransaction);
                                }
                            }

                        }
                    }
                    // Deleted rows are removed by Ec_id inside the same transaction, except
                    // client-centralizer rows, which stay stored.
                    foreach (var ecr in m_Ecritures_Suppr)
                    {
                        if (ecr.Ec_poste == Parametrage.Poste_client_centralisateur
                                        || ecr.Ec_poste == 41110000
                                        || ecr.Ec_poste == 41100000
                                        || ecr.Ec_poste == 41010000
                                        ) continue;  // on ne met pas à jour le poste 411 client 

                        params_sql["ec_id"] = ecr.Ec_id;
                        await DataService.ExecuteAsync(st_delete, m_cancellationToken.Token, param: params_sql, transaction: DataService.m_currentTransaction);

                    }
                    // Commit happens only after every row and deletion succeeded, so the database
                    // gets all of the entry or none of it.
                    DataService.CommitTransaction();



                    await MessageService.AfficherMessage("", "Enregistrement effectué avec succès");
                    // si affiché dans une boîte de dialogue
                    if (_datemodif != null && _journalmodif != null && MudDialog != null)
                    {
                        // Inside a dialog in modification mode, the saved rows are returned to the
                        // caller and the page stops there.
                        MudDialog.Close(DialogResult.Ok(m_Ecritures_Comptables));
                        return true;
                    }

                    // Otherwise the grid is reset; answering yes restarts the mode choice, and no
                    // closes the tab.
                    bool ok_rep = await MessageService.PoserQuestionOuiNon("Continuer saisie ?", "Voulez vous saisir d'autres écritures ?", "Oui", "Non");
                    await RazSaisie();
                    if (ok_rep == true)
                    {

                        await ChoixSaisie();
                    }
                    else
                    {

                        await JSRuntime.InvokeVoidAsync("window.close");           // ferme l'onglet courant
                    }
                    return true;

                }
            }
            catch (Exception ex)
            {
                DataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Clears everything tied to one entry: rows, deletions, totals, journal, invoice number
        /// and the prorata flag. The mode, the date and the chosen guide are kept.
        /// </summary>
        async Task RazSaisie()
        {
            try
            {
                m_prorata_deja_calc = false; ;
                m_Ecritures_Comptables.Clear();
                m_Ecritures_Suppr.Clear();
                m_cred = m_deb = 0;
                m_journalSelectionne = null;
                m_journal_lib_code = "";
                m_num_ac_fg = 0;
                m_grid_ecritures.Refresh();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }

        }
        /// <summary>
        /// assigne l'élément sélectionné dans la liste à la grid
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        async Task AssignerDataElementListe(EcritureComptable data)
        {
            try
            {
                // Copies the edited grid object's fields back onto the list row with the same
                // Num_ligne, so the list used by totals, checks and save holds the latest values.
                var res = m_Ecritures_Comptables.Where(x => x.Num_ligne == data.Num_ligne).First();
                if (res != null)
                {
                    res.Ec_poste = data.Ec_poste;
                    res.Temp_Ec_poste = data.Ec_poste.ToString();
                    res.Pc_intitule = data.Pc_intitule;
                    res.Ec_libelle = data.Ec_libelle;
                    res.Ec_ref = data.Ec_ref;
                    res.Ec_montant_debit = data.Ec_montant_debit;
                    res.Ec_montant_credit = data.Ec_montant_credit;
                    res.Ec_Client = data.Ec_Client;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// traite l'appuie sur la touche entrée lors d'un changement de colonne
        /// </summary>
        /// <param name="ecr"></param>
        /// <param name="rowIndex"></param>
        /// <returns></returns>
        async Task TraiterColonneToucheEntree(EcritureComptable ecr, int rowIndex, string nom_colonne_actuelle)
        {
            try
            {

                // Drives Enter in edit mode column by column: poste, then label, then reference,
                // then debit, then credit, with shortcuts for AC/FG journals and for validation
                // from an empty poste cell.
                if (nom_colonne_actuelle == "Ec_poste")
                {
                    // Temp_Ec_poste is the text typed in the poste editor. A non-empty text opens
                    // the plan-comptable picker pre-filtered by it, so a label fragment or the
                    // start of an account number both work.
                    string st = ecr.Temp_Ec_poste;
                    if (!string.IsNullOrEmpty(st))
                    {
                        // Récupère l'attribut 'value' du champs de saisie du poste
                        var DialogChoix = await DialogService.ShowAsync<DialogPlanComptable2>("Sélection d'un plan comptable",
                            new DialogParameters
                            {

                                { "m_searchString", st} ,
                                { "m_forcer_selection", false},



                            },
                            new DialogOptions()
                            {
                                BackdropClick = false,
                                CloseButton = false,
                                MaxWidth = MaxWidth.Medium
                            });
                        var result = await DialogChoix.GetReturnValueAsync<PlanComptable>();
                        if (result != null)
                        {
                            // A picked account sets the post, the typed text and the label,
                            // keeping the three poste fields consistent.
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: rowIndex,
                                 field: "Ec_poste",
                                 value: result.Pc_poste);
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: rowIndex,
                                 field: "Temp_Ec_poste",
                                 value: result.Pc_poste);

                            await m_grid_ecritures.UpdateCellAsync(
                                 rowIndex: rowIndex,
                                 field: "Pc_intitule",
                                 value: result.Pc_intitule);

                            // si c'est une référence client  ouvrir la boîte de dialogue pour sélection client
                            if (result.Pc_poste == Parametrage.Poste_client_centralisateur
                                            || result.Pc_poste.ToString().StartsWith("41100000")
                                            || result.Pc_poste.ToString().StartsWith("41010000")
                                            )
                            {
                                // A client-centralizer account then needs a client: a chosen
                                // client sets Ec_Client and replaces the shown label with the
                                // client's full name, and cancelling clears Ec_Client, which
                                // VerifLignes later reports.
                                var DialogChoix2 = await DialogService.ShowAsync<DialogListeClients>("Sélection d'un client",
                                    new DialogParameters
                                    {
                                        { "m_forcer_selection", false},



                                    },
                                    new DialogOptions()
                                    {
                                        BackdropClick = false,
                                        CloseButton = false,
                                        MaxWidth = MaxWidth.Medium
                                    });
                                var result_client = await DialogChoix2.GetReturnValueAsync<ClientSelectionCompta>();
                                if (result_client != null)
                                {
                                    await m_grid_ecritures.UpdateCellAsync(
                                        rowIndex: rowIndex,
                                         field: "Ec_Client",
                                         value: result_client.Csc_client_id);
                                    // affiche nom complet en mettant à jour le poste comptable
                                    await m_grid_ecritures.UpdateCellAsync(
                                        rowIndex: rowIndex,
                                         field: "Pc_intitule",
                                         value: result_client.Csc_nom_complet);
                                }
                                else
                                {
                                    await m_grid_ecritures.UpdateCellAsync(
                                        rowIndex: rowIndex,
                                         field: "Ec_Client",
                                         value: null);
                                }
                            }

                            // Editing moves to the label only when an account was picked; a
                            // cancelled picker leaves the cursor where it was.
                            await m_grid_ecritures.EditCellAsync(rowIndex, "Ec_libelle");
                        }
                    }
                    else
                    {
                        // Enter on an empty poste of the highest-numbered row acts as "finish": it
                        // saves when the totals are equal and non-zero, and otherwise explains why
                        // and returns to the poste cell.
                        if (ecr.Num_ligne == m_Ecritures_Comptables.Select(x => x.Num_ligne).Max())
                        {
                            if (m_deb != 0 && m_deb == m_cred)
                            {
                                await Enregistrer();
                            }
                            else
                            {
                                if (m_deb == 0 && m_deb == m_cred)
                                {
                                    await MessageService.AfficherMessage("Erreur", "Vous devez sélectionner un poste comptable : entrez le libellé ou début du compte à choisir.");
                                }
                                else
                                {
                                    await MessageService.AfficherMessage("Erreur", "Ecritures non équilibrées pour validation");
                                }
                                await m_grid_ecritures.EditCellAsync(rowIndex, "Ec_poste");
                            }
                        }
                    }
                }
               
                else if (nom_colonne_actuelle == "Ec_libelle")
                {

                    // A label shorter than Longueur_min_libelle after trimming keeps the cursor in
                    // the label cell.
                    if (ecr.Ec_libelle == null || ecr.Ec_libelle.Trim().Length < EcritureComptable.Longueur_min_libelle)
                    {
                        await MessageService.AfficherMessage("Probleme longeur libellé", "Vous devez saisir un libellé d'au moins " + EcritureComptable.Longueur_min_libelle.ToString() + " caractères");
                        await m_grid_ecritures.EditCellAsync(rowIndex, "Ec_libelle");
                        return;
                    }
                    await m_grid_ecritures.EndEditAsync();
                    // AC and FG rows skip the reference, which holds the invoice number, and go
                    // straight to the debit editor.
                    if (ecr.Ec_journal == "AC" || ecr.Ec_journal == "FG")
                    {
                        await m_grid_ecritures.EditCellAsync(rowIndex, "Ec_montant_debit");
                        await FocusDebitCredit(ecr, true);

                    }
                    else
                    {
                        await m_grid_ecritures.EditCellAsync(rowIndex, "Ec_ref");
                    }

                }
                else if (nom_colonne_actuelle == "Ec_ref")
                {
                    // After the reference, the cursor goes to the debit, and focus is forced into
                    // its numeric box through JavaScript.
                    await m_grid_ecritures.EditCellAsync(rowIndex, "Ec_montant_debit");
                    await FocusDebitCredit(ecr, true);

                    return;

                }
                else if (nom_colonne_actuelle == "Ec_montant_debit")
                {
                    // A filled debit ends editing, which fires CellSavedHandler to recompute
                    // totals and possibly append a line; an empty debit moves on to the credit.
                    if (ecr.Ec_montant_debit != null)
                    {
                        await m_grid_ecritures.EndEditAsync();
                    }
                    else
                    {
                        await m_grid_ecritures.EditCellAsync(rowIndex, "Ec_montant_credit");
                        await FocusDebitCredit(ecr, false);
                    }

                }
                else if (nom_colonne_actuelle == "Ec_montant_credit")
                {
                    // Leaving both amounts empty sends the cursor back to the debit, so a row
                    // cannot be passed without an amount.
                    if (ecr.Ec_montant_credit == null && ecr.Ec_montant_debit == null)
                    {
                        await m_grid_ecritures.EditCellAsync(rowIndex, "Ec_montant_debit");
                        await FocusDebitCredit(ecr, true);
                    }
                    else
                    {
                        await m_grid_ecritures.EndEditAsync();
                    }
                }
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

        async Task FocusDebitCredit(EcritureComptable ecr, bool debit = true)
        {
            try
            {
                // Numeric editors are addressed by element ids built from the line number, such as
                // "debitNumeric_3" or "creditNumeric_3".
                string numericID = debit ? $"debitNumeric_{ecr.Num_ligne}" : $"creditNumeric_{ecr.Num_ligne}";
                // The 100 ms pause gives the editor opened just before by EditCellAsync time to
                // render before the focusNumericTextBox script looks up its id.
                await Task.Delay(100);
                await JSRuntime.InvokeVoidAsync("focusNumericTextBox", numericID);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        async Task ExportVersCSV(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData>? total_lignes = null;
                // Exports the Tab_EcrituresComptables entries to CSV, refusing an empty table with
                // a warning.
                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }
                // An entry with Ec_deb_cred "D" fills the debit column; any other value, null
                // included, fills the credit column.
                total_lignes = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = (e.Ec_deb_cred == "D") ? e.Ec_montant.ToString() : "",
                    Credit = (e.Ec_deb_cred != "D") ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage
                }).ToList();


                // The file name combines the post, the account name and a timestamp down to the
                // second, so repeated exports do not share a name.
                var nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.csv";
                var fieldMapping = new Dictionary<string, ColonneExcel>
                    {
                        { "Date", new ColonneExcel { Entete = "Date"  }},
                        { "JO", new ColonneExcel { Entete = "JO."   }},
                        { "Libelle", new ColonneExcel { Entete = "Libellé"  }},
                        { "Reference", new ColonneExcel { Entete = "Référence" }},
                        { "Debit", new ColonneExcel { Entete = "Débit"  }},
                        { "Credit", new ColonneExcel { Entete = "Crédit"  }},
                        { "Lettrage", new ColonneExcel { Entete = "Lettrage" }},

                    };
                string? stream = await CSVService.ExportToCsvAsync<EcritureData>(total_lignes, nom_fichier, fieldMapping);
                if (stream == null)
                {
                    return;
                }
                List<(byte[] FileContent, string FileName, string ContentType)> fichiers = new List<(byte[] FileContent, string FileName, string ContentType)>
                {
                           (
                               System.Text.Encoding.UTF8.GetBytes(stream), 
                               nom_fichier, 
                               "text/csv"
                           )
                };
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        async Task ExportVersExcel()
        {
            try
            {
                List<EcritureData>? total_lignes = null;
                // Exports the current grid rows to an .xlsx with the same column layout as the CSV
                // export; it works from each row's Ec_montant and Ec_deb_cred.
                if (m_Ecritures_Comptables == null || m_Ecritures_Comptables.Count() <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }
                total_lignes = m_Ecritures_Comptables.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = (e.Ec_deb_cred == "D") ? e.Ec_montant.ToString() : "",
                    Credit = (e.Ec_deb_cred != "D") ? e.Ec_montant.ToString() : "",
                    Lettrage = e.Ec_lettrage
                }).ToList();


                // The journal code is read with ?., so in guided mode with no selected journal the
                // name just lacks it.
                var nom_fichier = $"Saisie comptable {m_journalSelectionne?.Jc_code}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.xlsx";
                var fieldMapping = new Dictionary<string, ColonneExcel>
                    {
                        { "Date", new ColonneExcel { Entete = "Date"  }},
                        { "JO", new ColonneExcel { Entete = "JO."   }},
                        { "Libelle", new ColonneExcel { Entete = "Libellé"  }},
                        { "Reference", new ColonneExcel { Entete = "Référence" }},
                        { "Debit", new ColonneExcel { Entete = "Débit"  }},
                        { "Credit", new ColonneExcel { Entete = "Credit"  }},
                        { "Lettrage", new ColonneExcel { Entete = "Lettrage" }},

                    };
                byte[]? stream = await ExcelService.ExportToExcelAsync<EcritureData>(total_lignes, nom_fichier, fieldMapping);
                if (stream == null)
                {
                    return;
                }
                List<(byte[] FileContent, string FileName, string ContentType)> fichiers = new List<(byte[] FileContent, string FileName, string ContentType)>
                {
                           (
                               stream, 
                               nom_fichier, 
                               "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                           )
                };
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Row styling: locked rows get coul_bloq, but only in mode M; rows tagged "C" get tag-C;
        /// rows with Ec_doublons above 0 get doublons.
        /// </summary>
        async void RowBound(RowDataBoundEventArgs<EcritureComptable> args)
        {
            try
            {
                // Ecriture verrouillable 
                if (m_type_saisie == "M" && args.Data.Ec_tag != null && args.Data.Ec_tag == m_stblocage)
                {
                    args.Row.AddClass(new string[] { "coul_bloq" });
                }
                if (args.Data.Ec_tag == "C")
                {
                    args.Row.AddClass(new string[] { "tag-C" });
                }
                if (args.Data.Ec_doublons > 0)
                {
                    args.Row.AddClass(new string[] { "doublons" });
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Cell styling: a reference over 10 characters, a journal code over 2, or a label over 30
        /// gets the "pbm" class; references in AC or FG, from the selected journal or the row's
        /// own, get coul_ref.
        /// </summary>
        async void CustomizeCell(QueryCellInfoEventArgs<EcritureComptable> args)
        {
            if (args == null)
                return;

            try
            {
                EcritureComptable r = args.Data;
                if (r == null)
                    return;

                if (args.Column.Field == "Ec_ref")
                {
                    if (r.Ec_ref?.Length > 10)
                    {
                        args.Cell.AddClass(new string[] { "pbm" });
                    }
                    // The selected journal or the row's own journal can each trigger the colour,
                    // which covers guided entries where the rows carry their own journals.
                    if ((m_journalSelectionne != null && m_journalSelectionne.Jc_code == "AC")
                         || (m_journalSelectionne != null && m_journalSelectionne.Jc_code == "FG")
                         || (r.Ec_journal != null && r.Ec_journal == "AC")
                         || (r.Ec_journal != null && r.Ec_journal == "FG")
                        )
                    {
                        args.Cell.AddClass(new string[] { "coul_ref" });
                    }
                }
                else if (args.Column.Field == "Ec_journal")
                {
                    if (!string.IsNullOrEmpty(r.Ec_journal) && r.Ec_journal.Length > 2)
                        args.Cell.AddClass(new string[] { "pbm" });
                }
                else if (args.Column.Field == "Ec_libelle")
                {
                    if (r.Ec_libelle.Length > 30)
                        args.Cell.AddClass(new string[] { "pbm" });

                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Enter in the date field leaves the picker, so its value is committed, and then starts
        /// filling through DebuterSaisie.
        /// </summary>
        public async void DateKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await dt_fin.FocusOutAsync();
                    await DebuterSaisie();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }

        }
        /// <summary>
        /// A new date can change the AC/FG invoice number, so the number is recomputed and pushed
        /// into the rows' references.
        /// </summary>
        async Task DateValueChangeHandler(Syncfusion.Blazor.Calendars.ChangedEventArgs<DateTime> args)
        {
            try
            {
                m_Date_Saisie = args.Value;
                await CalculerNumFG();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
        }
        /// <summary>
        /// On focus, the selectElement script is called with the field id, so typing replaces the
        /// shown date.
        /// </summary>
        async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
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
        /// Handles keys in grid editors while a cell is being edited: Enter goes to
        /// TraiterColonneToucheEntree for the current column and F1 starts a save. Nothing happens
        /// when no column name is given or when the grid is not in edit mode.
        /// </summary>
        public async void KeyDownHandler(KeyboardEventArgs args, EcritureComptable ecr, string nom_colonne_actuelle)
        {
            try
            {
                if (m_grid_ecritures.IsEdit)
                {
                    if (args.Key == "Enter")
                    {
                        if (string.IsNullOrEmpty(nom_colonne_actuelle))
                            return;
                        // The grid row index is looked up from Num_ligne, the primary key, rather
                        // than from the list position.
                        int rowIndex = await m_grid_ecritures.GetRowIndexByPrimaryKey(ecr.Num_ligne);
                        await TraiterColonneToucheEntree(ecr, rowIndex, nom_colonne_actuelle);

                    }
                    else if (args.Key == "F1")
                    {
                        await Enregistrer();
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Runs before a cell opens for editing and may cancel it and redirect the cursor. Locked
        /// rows are cancelled, AC/FG references jump to the debit, and in guided mode each column
        /// follows the guide element's codes for that line.
        /// </summary>
        async void OnCellEdit(CellEditArgs<EcritureComptable> args)
        {
            try
            {
                int index = await m_grid_ecritures.GetRowIndexByPrimaryKeyAsync(args.Data.Num_ligne);

                // Cancelling here does not return: the checks below still run and may open another
                // cell of the locked row.
                if (args.RowData.Ec_tag != null && args.RowData.Ec_tag == m_stblocage)
                {
                    args.Cancel = true;
                }
                // AC and FG references are not typed, since they hold the computed invoice number;
                // the cursor goes to the debit instead.
                if (args.RowData.Ec_journal == "AC" || args.RowData.Ec_journal == "FG")
                {
                    if (args.ColumnName == "Ec_ref")
                    {
                        args.Cancel = true;
                        await m_grid_ecritures.EditCellAsync(index, "Ec_montant_debit");
                    }
                }
                if (m_type_saisie == "G")
                {
                    var ecr = m_Guide_Saisie.Liste_elem.Where(x => x.Eg_num_ligne == args.Data.Num_ligne).First();
                    // In guided mode the row's guide element drives the cursor: "V" for reference,
                    // post, label or amount means the guide supplies the value, so that cell is
                    // skipped.
                    if (args.ColumnName == "Ec_ref" && ecr.Eg_ref_code?.ToUpper() == "V")
                    {
                        args.Cancel = true;
                        await m_grid_ecritures.EditCellAsync(index, "Ec_montant_debit");
                    }
                    else if (args.ColumnName == "Ec_poste" && ecr.Eg_cpt_code.ToUpper() == "V")
                    {
                        // le poste est donné par le guide donc on avance sur le libellé
                        args.Cancel = true;
                        await m_grid_ecritures.EditCellAsync(index, "Ec_libelle");
                    }
                    else if (args.ColumnName == "Ec_poste" && ecr.Eg_cpt_code.ToUpper() == "C")
                    {
                        // on affecte le centralisateur client puis on sélectionne le client
                        await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Ec_poste",
                                 value: Parametrage.Poste_client_centralisateur);
                        await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Temp_Ec_poste",
                                 value: Parametrage.Poste_client_centralisateur);
                        await m_grid_ecritures.UpdateCellAsync(
                                     rowIndex: index,
                                     field: "Pc_intitule",
                                     value: "Centrallisateur client");
                        // Code "C" forces the client-centralizer post and then a client choice
                        // with forced selection; a cancelled choice leaves Ec_Client null.
                        var DialogChoix2 = await DialogService.ShowAsync<DialogListeClients>("Sélection d'un client",
                            new DialogParameters
                            {
                                { "m_forcer_selection", true},



                            },
                            new DialogOptions()
                            {
                                BackdropClick = false,
                                CloseButton = false,
                                MaxWidth = MaxWidth.Medium
                            });
                        var result_client = await DialogChoix2.GetReturnValueAsync<ClientSelectionCompta>();
                        if (result_client != null)
                        {
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Ec_Client",
                                 value: result_client.Csc_client_id);
                            // affiche nom complet en mettant à jour le poste comptable
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Pc_intitule",
                                 value: result_client.Csc_nom_complet);
                        }
                        else
                        {
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Ec_Client",
                                 value: null);
                        }
                        await m_grid_ecritures.EditCellAsync(index, "Ec_libelle");

                    }
                    else if (args.ColumnName == "Ec_poste" && ecr.Eg_cpt_code.ToUpper() == "F")
                    {
                        // on affecte le fournisseur puis on avance sur le Ec_libelle
                        var DialogChoix = await DialogService.ShowAsync<DialogPlanComptable2>("Sélection d'un plan comptable",
                            new DialogParameters
                            {

                                { "m_searchString", "" } ,
                                { "m_poste_filtre", 401 },
                                { "m_forcer_selection", false},



                            },
                            new DialogOptions()
                            {
                                BackdropClick = false,
                                CloseButton = false,
                                MaxWidth = MaxWidth.Medium
                            });
                        // Code "F" opens the picker with the filter value 401 and an empty search;
                        // a picked account fills the post fields and moves to the label.
                        var result = await DialogChoix.GetReturnValueAsync<PlanComptable>();
                        if (result != null)
                        {
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Ec_poste",
                                 value: result.Pc_poste);
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Temp_Ec_poste",
                                 value: result.Pc_poste);
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Pc_intitule",
                                 value: result.Pc_intitule);
                            await m_grid_ecritures.EditCellAsync(index, "Ec_libelle");

                        }
                    }

                    else if (args.ColumnName == "Ec_poste" && ecr.Eg_cpt_code.ToUpper() == "T")
                    {  //compte de stocks

                        var DialogChoix = await DialogService.ShowAsync<DialogPlanComptable2>("Sélection d'un plan comptable",
                            new DialogParameters
                            {

                                { "m_searchString", "" } ,
                                { "m_poste_filtre", 4 },
                                { "m_forcer_selection", false},



                            },
                            new DialogOptions()
                            {
                                BackdropClick = false,
                                CloseButton = false,
                                MaxWidth = MaxWidth.Medium
                            });
                        // Code "T" does the same with the filter value 4, but the cursor stays in
                        // place after the pick.
                        var result = await DialogChoix.GetReturnValueAsync<PlanComptable>();
                        if (result != null)
                        {
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Ec_poste",
                                 value: result.Pc_poste);
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Temp_Ec_poste",
                                 value: result.Pc_poste);
                            await m_grid_ecritures.UpdateCellAsync(
                                rowIndex: index,
                                 field: "Pc_intitule",
                                 value: result.Pc_intitule);
                        }
                    }
                    else if (args.ColumnName == "Ec_libelle" && ecr.Eg_lib_code.ToUpper() == "V")
                    {
                        // le libellé est donné par le guide, donc on avance sur la référence
                        args.Cancel = true;
                        await m_grid_ecritures.EditCellAsync(index, "Ec_ref");
                    }
                    else if (args.ColumnName == "Ec_montant_credit" && ecr.Eg_mt_cod.ToUpper() == "V")
                    {
                        // le montant n'est pas saisissable car donnée par le guide
                        args.Cancel = true;
                        // When the credit is supplied by the guide, the cursor goes to the next
                        // row's poste unless this is the last row.
                        if (args.Data.Num_ligne < m_Ecritures_Comptables.Select(x => x.Num_ligne).Max())
                        {
                            await m_grid_ecritures.EditCellAsync(index + 1, "Ec_poste");
                        }
                    }
                    else if (args.ColumnName == "Ec_montant_debit" && ecr.Eg_mt_cod.ToUpper() == "V")
                    {
                        // le montant n'est pas saisissable car donnée par le guide
                        args.Cancel = true;
                        await m_grid_ecritures.EditCellAsync(index, "Ec_montant_credit");
                    }
                    else if (args.ColumnName == "Ec_montant_debit" && ecr.Eg_deb_cred.ToUpper() == "C")
                    {
                        // A line the guide marks as credit has its debit cell skipped for the
                        // credit, and a line marked as debit has its credit cell skipped for the
                        // debit, so only the guide's side can be typed.
                        args.Cancel = true;
                        await m_grid_ecritures.EditCellAsync(index, "Ec_montant_credit");
                    }
                    else if (args.ColumnName == "Ec_montant_debit" && ecr.Eg_mt_cod.ToUpper() == "S")
                    {
                        // dans ce cas le debit est saisissable mais a une valeur par défaut adéquate


                    }
                    else if (args.ColumnName == "Ec_montant_credit" && ecr.Eg_deb_cred.ToUpper() == "D")
                    {
                        args.Cancel = true;
                        await m_grid_ecritures.EditCellAsync(index, "Ec_montant_debit");
                    }
                }
                // The select script is called with the column name when a column is given, so the
                // editor's content is selected for overtyping.
                if (args.Column != null)
                {
                    await JSRuntime.InvokeVoidAsync("select", args.ColumnName);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// traite les changement  de colonne
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        async Task OnCellSaveHandler(CellSaveArgs<EcritureComptable> args)
        {
            // Sets and clears the m_selection_en_cours guard around reading the edited row's
            // index; when the guard is already set it returns at once.
            try
            {
                if (m_selection_en_cours == true)
                    return;
                m_selection_en_cours = true;
                int index = await m_grid_ecritures.GetRowIndexByPrimaryKeyAsync(args.RowData.Num_ligne);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                m_selection_en_cours = false;
            }
        }

        /// <summary>
        /// Runs after a cell value is saved. It turns the value into a decimal for amount columns,
        /// keeps only one side filled, copies the row back into the list, recomputes totals, and
        /// then appends a line or moves the cursor.
        /// </summary>
        async Task CellSavedHandler(CellSavedArgs<EcritureComptable> args)
        {
            try
            {
                // m_selection_en_cours blocks re-entry, since the grid calls below can raise more
                // save events while this one is running; the finally block clears it.
                if (m_selection_en_cours == true)
                    return;
                m_selection_en_cours = true;
                int index = await m_grid_ecritures.GetRowIndexByPrimaryKeyAsync(args.RowData.Num_ligne);

                if (args.Value != null)
                {
                    decimal? newValue = null;
                    // A string value is parsed with decimal.TryParse and a decimal is used as is;
                    // anything else leaves newValue null and the amount columns unchanged.
                    if (args.Value is string strVal && (decimal.TryParse(strVal, out var parsedVal)))
                    {
                        newValue = parsedVal;
                    }
                    else if (args.Value is decimal decimalValue)
                    {
                        newValue = decimalValue;
                    }
                    // Entering a debit clears the credit and entering a credit clears the debit,
                    // which keeps a row single-sided as VerifLignes requires.
                    if (args.ColumnName == "Ec_montant_debit" && newValue.HasValue)
                    {
                        args.Data.Ec_montant_debit = newValue;
                        if (args.Data.Ec_montant_credit != null)
                            args.Data.Ec_montant_credit = null;
                    }
                    else if (args.ColumnName == "Ec_montant_credit" && newValue.HasValue)
                    {
                        args.Data.Ec_montant_credit = newValue;
                        if (args.Data.Ec_montant_debit != null)
                            args.Data.Ec_montant_debit = null;
                    }

                }

                // si transtypage ok alors ancienne valeur remplacée par nouvelle
                await AssignerDataElementListe(args.Data);

                // Totals are recomputed before a line is added, since AjouterLigne balances the
                // new line from m_deb and m_cred.
                await CalculerSoldes();
                if (m_type_saisie != "G")
                {
                    // si c'est une saisie, ajouter une ligne juste après la saisie du montant crédit ou débit
                    if (args.ColumnName == "Ec_montant_credit" || (args.ColumnName == "Ec_montant_debit" && args.Value != null))
                    {
                        // In free and modification modes, an amount on the highest-numbered row
                        // appends a line; on an earlier row the cursor jumps to the last row's
                        // poste.
                        if (args.RowData.Num_ligne >= m_Ecritures_Comptables.Select(x => x.Num_ligne).Max())
                        {
                            await AjouterLigne();
                        }
                        else
                        {
                            await m_grid_ecritures.EditCellAsync(m_Ecritures_Comptables.Count() - 1, "Ec_poste");
                        }
                    }
 


                }
                else
                {
                    // In guided mode, no line is appended: later rows are recomputed from the
                    // guide and the cursor moves to the next row's poste after an amount.
                    await TraiterAutresLignes(args.Data, args.ColumnName);
                    if (args.ColumnName == "Ec_montant_credit" || (args.ColumnName == "Ec_montant_debit" && args.Value != null))
                    {
                        if (index < m_Ecritures_Comptables.Count())
                        {
                            await m_grid_ecritures.EditCellAsync(index + 1, "Ec_poste");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                m_selection_en_cours = false;
            }
        }

        /// <summary>
        /// When the grid is not in edit mode, selecting a cell opens it for editing: the first
        /// selected cell's column index is mapped to its field name through the grid's column list.
        /// </summary>
        public async void CellSelectHandler(CellSelectEventArgs<EcritureComptable> args)
        {
            try
            {
                if (m_grid_ecritures.IsEdit)
                    return;

                List<(int RowIndex, int CellIndex)> rows = await m_grid_ecritures.GetSelectedRowCellIndexes();
                var CurrentEditRowIndex = rows[0].RowIndex;
                var CurrentEditCellIndex = rows[0].CellIndex;
                List<string> rows2 = await m_grid_ecritures.GetColumnFieldNames();
                var CurrentEditColumn = rows2[CurrentEditCellIndex];
                await m_grid_ecritures.EditCell(CurrentEditRowIndex, CurrentEditColumn);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // dernière touche pressée
        public string pressedKey { get; set; }


        // Méthode appelée quand on appuie sur une touche
        public async Task GridOnKeyup(KeyboardEventArgs args)
        {
            try
            {
                // Enter is deliberately left without action on key-up.
                if (args.Key == "Enter")
                {



                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// F1 saves from the grid outside an editor; Enter is ignored here because KeyDownHandler
        /// handles it in the editors.
        /// </summary>
        public async Task GridOnKeyDown(KeyboardEventArgs args)
        {
            try
            {
                if (args.Code == "Enter")
                {
                    //Parce que on gere ca par le deleguer plus haut
                    return;
                }

                if (args.Key == "F1")
                {

                    await Enregistrer();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        public async Task GridOnKeyPress(KeyboardEventArgs args)
        {
            try
            {
                if (args.Code == "Enter")
                {
                    //Parce que on gere ca par le deleguer plus haut
                    return;
                }


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }


        }
        // -------------------------------------------------
        // INITIALISTATION DES EVENTS CLAVIERS /SOURIS      -
        // -------------------------------------------------
        private async Task InitKeyboardEvents()
        {
            // A new DotNetObjectReference is created on each call and handed to registerKeyEvents
            // with the "page" scope, so JavaScript can call OnKeyDown; ChoixSaisie and
            // RecupJournal call this again after their dialogs.
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");
        }
        /// <summary>
        /// objet permettant l'appel C# depuis javascript
        /// </summary>
        DotNetObjectReference<PageSaisieComptable> m_dotNetHelper;

        // -------------------------------------------------
        // DESACTIVATION DES EVENTS CLAVIERS /SOURIS        -
        // -------------------------------------------------
        private async Task DisableKeyboardEvents()
        {
            // Unregisters the JavaScript key handlers and disposes the .NET reference. The field
            // keeps the disposed reference until InitKeyboardEvents replaces it.
            try
            {
                if (m_dotNetHelper != null)
                {
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // -------------------------------------------------
        // METHODE APPELEE  A PARTIR DES EVENTS CLAVIERS    -
        // -------------------------------------------------
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
            // JavaScript reports each captured key here, and it is stored in pressedKey as the
            // last key pressed.
            try
            {
                pressedKey = key;

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
    }
}
