/*
 * Blazor page, limited to the listed roles, where non-validated accounting entries of one journal
 * and date are shown and then validated together. On initialisation it subscribes to navigation
 * changes and opens a dialog that returns a journal and a date. From that choice it loads the
 * matching entries under a timeout token and sums their debit and credit. Saving writes the
 * validation date on every loaded entry inside one transaction, then clears the list and reopens
 * the dialog for the next journal. Leaving the page or disposing it cancels and frees the shared
 * token source.
 */
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta.Saisie;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Calendars;

namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie
{
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    [Route("/validation_ecritures")]
    public partial class PageValidationEcrituresComptables : ComponentBase
    {
        #region Propriétés

        // Variables propres à la page

        private List<EcritureComptable>? m_Ecritures_Comptables;

        /// <summary>
        /// Date last chosen in the journal dialog; it is passed back to the dialog so that
        /// reopening starts from the previous choice.
        /// </summary>
        private EcritureComptable? m_EcrSel = null;
        private DateTime? m_Date_Sel = null;

        /// <summary>
        /// Date used both to query the entries and as the validation date written by Enregistrer,
        /// so changing it through the picker changes what is written without reloading the list.
        /// </summary>
        DateTime m_Date = DateTime.Today;
        string m_lib_journal = "";

        private JournauxNonValides? m_journal = null;
        decimal m_cred;
        decimal m_deb;
        /// <summary>
        /// Only the two _sel totals are filled here, by CalculerTotaux, from the loaded list.
        /// </summary>
        decimal m_cred_sel;
        decimal m_deb_sel;
        bool m_modif = false;
        bool m_stateHasChanged = false;
        bool m_showCloseIcon = false;
        /// <summary>
        /// Every assignment forces a re-render so the loading indicator appears and disappears at
        /// once, even from inside the async void ChargerPage.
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
        bool m_isloading = false;
        bool m_cacher_colonnes = true; // permet de cacher les colonnes date util et lettrage

        private BanqueSociete? m_banque = null;
        /// <summary>
        /// One source is shared by loading and saving; each of them replaces it with a new timeout
        /// source, and FermerPage cancels and frees whichever is current.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken;
        private MudDataGrid<EcritureComptable>? m_ecritures_comptables_dataGrid;
        public SfDatePicker<DateTime>? m_datePicker;

        #endregion

        #region Initialisation et dispose

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();

                // Removed again in FermerPage, so navigating away or disposing the page drops this
                // handler.
                NavigationManager.LocationChanged += OnLocationChanged;

                // ChargerPage is async void and is not awaited, so initialisation returns while
                // the dialog is still open, and errors inside it are handled there rather than by
                // the catch below.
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
                // The grid height is adjusted only once, after the first render, when the DOM
                // elements exist for the script.
                if (firstRender)
                {
                    await ResizeGrid();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                // FermerPage is not awaited; its own try/catch shows any error.
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch(Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void FermerPage()
        {

            try
            {
                // Removing a handler that is not subscribed does nothing, so a second call from
                // Dispose after a navigation does no harm.
                NavigationManager.LocationChanged -= OnLocationChanged;

                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancels only a source that has not already been cancelled, for example
                        // by its own timeout.
                        if (!m_cancellationToken.IsCancellationRequested)
                        {
                            if (!m_cancellationToken.Token.IsCancellationRequested)
                            {
                                m_cancellationToken.Cancel(); // Demander l'annulation si pas déjà annulée
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    m_cancellationToken.Dispose(); // Libérer les ressources
                    // Set to null so a later call skips this block.
                    m_cancellationToken = null; // Assurer que l'objet est null après disposition
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        #endregion

        #region Méthodes Blazor

        private async void ChargerPage()
        {
            // The finally block clears the flag even when the dialog or the loading fails.
            m_isLoading = true;

            try
            {
                await ChoixJournalDate();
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

        private async Task ResizeGrid()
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
        /// Permet de gérer la coloration de certaines lignes
        /// </summary>
        /// <param name="ecriture"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private string GestionLigne(EcritureComptable ecriture, int index)
        {
            try
            {
                // Returns an empty string, so the grid rows get no extra class.
                return String.Empty;
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return String.Empty;
            }
        }

        /// <summary>
        /// Permet de gérer l'événement de clic sur une ligne du grid des écritures comptables afin de pouvoir pointer l'écriture.
        /// </summary>
        /// <param name="ecritureArgs"></param>
        private async void GestionClick(DataGridRowClickEventArgs<EcritureComptable> ecritureArgs)
        {
            try
            {
                EcritureComptable ecriture = ecritureArgs.Item;

                // GererPointage is async void and is not awaited; here it only causes a re-render.
                GererPointage(ecriture);

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void GererPointage(EcritureComptable ecriture)
        {
            try
            {

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Permet d'afficher la boîte de sélection du journal à saisir
        /// </summary>
        /// <returns></returns>
        private async Task ChoixJournalDate()
        {
            try
            {
                DialogParameters param = new DialogParameters();
                param.Add("m_date_param", m_Date_Sel);
                // Backdrop clicks are disabled, so the dialog closes only with its close button or
                // with its own result.
                var dialogRef = await DialogService.ShowAsync<DialogJournauxNonValides>("JOURNAUX NON VALIDES", param, new DialogOptions
                {
                    BackdropClick = false,
                    CloseButton = true,
                    MaxWidth = MaxWidth.ExtraLarge,
                    FullWidth = true
                });
                var result = await dialogRef.GetReturnValueAsync<(JournauxNonValides, DateTime)?>();

                // A null result means no journal and date were returned; the previous journal,
                // date and list stay as they were and only a re-render happens.
                if (result != null)
                {
                    m_journal = result.Value.Item1;
                    // Label shown on the page, built as code, colon, title.
                    m_lib_journal = m_journal.Jc_code + " : " + m_journal.Jc_intitule;

                    m_Date = result.Value.Item2;
                    m_Date_Sel = result.Value.Item2;

                    // Runs only after m_journal is set, since RecupEcritures reads its code.
                    await RecupEcritures();
                }

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Permet de récupérer les écritures comptables non validées selon le journal et la date
        /// </summary>
        /// <returns></returns>
        private async Task RecupEcritures()
        {
            try
            {
                // Délai pour la requête bdd
                m_cancellationToken = new CancellationTokenSource();
                // The query is cancelled after the number of seconds in
                // Constantes.m_timeOut_requete.
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                m_Ecritures_Comptables = await EcritureComptable.RecupererEcrituresNonValidesParJournalEtDate(m_journal.Jc_code, m_Date, DataService, DialogService, m_cancellationToken.Token);

                // Totals are recomputed on every reload so they match the list just read.
                await CalculerTotaux();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }

        }

        /// <summary>
        /// Permet de calculer les totaux du listing sélectionné
        /// </summary>
        /// <returns></returns>
        private async Task CalculerTotaux()
        {
            try
            {
                // Sum over nullable decimals skips null amounts and gives 0 for an empty list, so
                // Value does not fail; for debits 100, 50 and null the total is 150. A null list
                // throws and is shown in the error dialog.
                m_deb_sel = m_Ecritures_Comptables.Sum(x => x.Ec_montant_debit)!.Value;
                m_cred_sel = m_Ecritures_Comptables.Sum(x => x.Ec_montant_credit)!.Value;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Permet de changer la date sélectionnée
        /// </summary>
        /// <param name="newEndDate"></param>
        /// <returns></returns>
        private async Task OnEndDateChanged(DateTime? newEndDate)
        {
            try
            {
                // Value throws when the picker is cleared, and the exception is shown in the error
                // dialog; Date drops any time part.
                m_Date = newEndDate.Value.Date;

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Permet de valider les écritures affichées
        /// </summary>
        /// <returns></returns>
        private async Task Enregistrer()
        {
            try
            {
                try
                {
                    // Délai pour la requête bdd
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    // Démarrage d'une transaction
                    await DataService.BeginTransactionAsync();

                    // Sets only the validation date, by entry id, with parameters rather than text
                    // concatenation.
                    string sql_commande_update = @"UPDATE ecriture_comptable SET ec_date_valid = @dateValid WHERE ec_id = @ID";

                    // On parcourt toutes les écritures comptables
                    foreach (EcritureComptable ecr in m_Ecritures_Comptables)
                    {
                        // Each entry is updated by its own command, all bound to the current
                        // transaction, so the commit below applies every update or the rollback
                        // applies none.
                        await DataService.ExecuteAsync(sql_commande_update, m_cancellationToken.Token, new { dateValid = m_Date, ID = ecr.Ec_id }, DataService.m_currentTransaction);
                    }

                    DataService.CommitTransaction();

                    // On informe
                    await DialogService.ShowMessageBox("Succès", "Les modifications ont été enregistrées avec succès.", "OK");

                    m_modif = false;

                    // The list is emptied before the dialog reopens, so if the user closes the
                    // dialog without choosing, no validated entries remain displayed.
                    m_Ecritures_Comptables = null;
                    await ChoixJournalDate();
                }
                catch (Exception ex)
                {
                    // Annuler la transaction en cas d'erreur
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            catch (Exception ex)
            {
                // The outer catch handles errors thrown while rolling back or while showing the
                // inner error.
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Permet de sélectionner le texte dans un input de type text ou number
        /// </summary>
        /// <param name="args"></param>
        /// <param name="id"></param>
        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                // Calls the page script selectElement with the field id so the picker text is
                // selected when it gets focus.
                await JSRuntime.InvokeVoidAsync("selectElement", id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        #endregion
    }
}
