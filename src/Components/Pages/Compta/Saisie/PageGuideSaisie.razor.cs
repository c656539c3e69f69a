/*
 * Runs a Blazor page, limited to three roles, that creates or edits an entry guide: a header with
 * a journal chosen in a combo box, and an editable grid of guide lines. On init it reads an "id"
 * from the query string into m_id_guide and loads the journals, leaving out those marked inactive,
 * under a cancellation token with a timeout. That token is cancelled when navigation leaves the
 * page or Dispose runs. DebuterSaisie checks the header and then calls AjouterLigne, which numbers
 * the new line after the highest existing number and opens it for editing. In the grid, Enter goes
 * to per-column handling and F1 goes to Enregistrer, which runs its checks in order before saving
 * m_guide.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using BraleZo.Siteweb.Classe.Compta;
using System.Data;
using Syncfusion.Blazor.Grids;
using BraleZo.Siteweb.Services;
using Serilog;
using static System.Runtime.InteropServices.JavaScript.JSType;
using BraleZo.Siteweb.Classe.Divers;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;

namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie
{
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT")]
    [Route("/guide_saisie")]
    public partial class PageGuideSaisie : ComponentBase
    {

        [Inject]
        IUpdateService UpdateService { get; set; } = default!;

        [Inject]
        IMessageService MessageService { get; set; } = default!;

        [Inject]
        PDFService PDFService { get; set; } = default!;

        [Inject]
        ODSService ODSService { get; set; } = default!;

        [Inject]
        CSVService CSVService { get; set; } = default!;

        [Inject]
        ExcelService ExcelService { get; set; } = default!;

        [Inject]
        IEmailService EmailService { get; set; } = default!;

        [Inject]
        IFileDownloadService FileDownloadService { get; set; } = default!;

        [Inject]
        IJSRuntime JSRuntime { get; set; } = default!;

        [Inject]
        ProtectedSessionStorage ProtectedSessionStore { get; set; } = default!;

        [Inject]
        ISnackbar Snackbar { get; set; } = default!;

        [Inject]
        NavigationManager NavigationManager { get; set; } = default!;

        [Inject]
        IHttpContextAccessor HttpContextAccessor { get; set; } = default!;

        [Inject]
        IDataService DataService { get; set; } = default!;

        [Inject]
        IThemeService ThemeService { get; set; } = default!;

        [Inject]
        AuthService AuthService { get; set; } = default!;

        [Inject]
        UtilisateurService UtilisateurService { get; set; } = default!;

        [Inject]
        ParametresService ParametresService { get; set; } = default!;

        [Inject]
        IUtilService UtilService { get; set; } = default!;

        [Inject]
        IDialogService DialogService { get; set; } = default!;

        [Inject]
        Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; } = default!;

        [Inject]
        HttpClient HttpClient { get; set; } = default!;

        [Inject]
        Providers.CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = default!;

        [Inject]
        AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;

        [Inject]
        Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; } = default!;

        /// <summary>
        /// Receives the parameter value, but ChargerPage overwrites it when the query string has an
        /// "id": "/guide_saisie?id=12" gives 12, and a non-numeric id makes Convert.ToInt32 throw,
        /// which ChargerPage catches and shows.
        /// </summary>
        [Parameter]
        public int m_id_guide { get; set; }




        

        private string m_titre = "Création / modification guide de saisie";
        /// <summary>
        /// Guide passed to GuideSaisie.EnregistrerGuide by Enregistrer.
        /// </summary>
        GuideSaisie m_guide;
        /// <summary>
        /// Set by OnComboBox_Journ_ValueSelect and cleared by RazSaisie; ComboJournKeyPressed
        /// checks it on Enter.
        /// </summary>
        JournalComptable m_journal_sel;
        /// <summary>
        /// Filled by ChargerPage with only the journals whose Jc_actif is null or anything other
        /// than "N".
        /// </summary>
        List<JournalComptable> m_liste_journaux;

        /// <summary>
        /// Data annotation limiting the label to 4 characters: "ACHA" passes and "ACHAT" fails,
        /// with this message.
        /// </summary>
        [MaxLength(4, ErrorMessage = "Le libellé du guide doit contenir au maximum 4 caractères.")]
        string m_lib_guide = null;



        /// <summary>
        /// Grid lines, null until AjouterLigne creates the list; Eg_num_ligne identifies a line and
        /// is used as the grid's primary key when looking up row indexes.
        /// </summary>
        List<ElemGuideSaisie> m_lignes;

        private SfGrid<ElemGuideSaisie> m_grid { get; set; }

        private bool m_showCloseIcon = false;
        private bool m_flag_select_cell = false;

        Syncfusion.Blazor.DropDowns.SfComboBox<JournalComptable, JournalComptable> combo_journal;
        Microsoft.AspNetCore.Components.Forms.InputText text_lib;
        Microsoft.AspNetCore.Components.Forms.InputText text_ordre;



        /// <summary>
        /// Subscribes to LocationChanged before loading so that FermerPage has a handler to remove.
        /// ChargerPage is async void and not awaited, so initialization returns before the journals
        /// arrive, and m_isLoading drives the re-render when they do.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                NavigationManager.LocationChanged += OnLocationChanged;
                ChargerPage();
            }
            catch (Exception excep)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", excep.ToString(), false, true, false);

            }
        }


        /// <summary>
        /// Only the first render sizes the grid container through JavaScript, then waits 500 ms;
        /// later renders return at once.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
                {
                    return;
                }

                await ResizeGrid();
                await Task.Delay(500);
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }
        }


        /// <summary>
        /// Any navigation, including a change of query string only, runs the teardown in
        /// FermerPage.
        /// </summary>
        async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception excep)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", excep.ToString(), false, true, false);

            }
        }


        /// <summary>
        /// Runs the same teardown as navigation, so it may run twice; a second run removes a
        /// handler that is no longer there and skips the token, because the token is already
        /// cancelled.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception excep)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", excep.ToString(), false, true, false);

            }
        }


        /// <summary>
        /// Replaced by a new source in ChargerPage and in Enregistrer, each cancelling itself after
        /// Constantes.m_timeOut_requete seconds; FermerPage acts only on the latest one.
        /// </summary>
        CancellationTokenSource m_cancellationToken;

        async void FermerPage()
        {
            try
            {
                // Removing the handler keeps NavigationManager from calling into this page after
                // it is left.
                NavigationManager.LocationChanged -= OnLocationChanged;
                // A source that is already cancelled, by an earlier close or by its own timeout,
                // skips Cancel and Dispose.
                if (m_cancellationToken != null && !m_cancellationToken.IsCancellationRequested)
                {
                    m_cancellationToken.Cancel();
                    m_cancellationToken.Dispose();
                }
            }
            catch (Exception excep)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", excep.ToString(), false, true, false);

            }
        }




        /// <summary>
        /// Every set calls StateHasChanged, so the loading state shows at once even from inside the
        /// async void ChargerPage; the backing field is m_isloading, declared further down.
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


        bool m_disable_entete = false;

        /// <summary>
        /// Set to true by TraiterColonneToucheEntree and set back to false in OnCellEdit's finally;
        /// while it is true, CellSelectHandler does not open cells for editing.
        /// </summary>
        bool m_traiter_colonne_en_cours = false;
        
        

        /// <summary>
        /// Reads the guide id from the URL, creates the timed token, fetches the journals and keeps
        /// only those not marked "N" in Jc_actif.
        /// </summary>
        async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                Uri myUri = new Uri(NavigationManager.Uri);

                var query_param = QueryHelpers.ParseQuery(myUri.Query);
                // "?id=7" gives "7"; with no id the string is empty and m_id_guide keeps its
                // parameter value.
                var st_id_journal = query_param.TryGetValue("id", out var id_journal) ? id_journal.ToString() : string.Empty;

                if (!string.IsNullOrEmpty(st_id_journal))
                {
                    m_id_guide = Convert.ToInt32(st_id_journal);
                }

                m_cancellationToken = new CancellationTokenSource();
                // The request is cancelled if it runs past the timeout, or earlier by FermerPage.
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                //Récupérer la liste des journaux comptable
                m_liste_journaux = await JournalComptable.RecupJournalCompta(false, DataService, DialogService, m_cancellationToken.Token);



                //pour éviter les journaux inactifs
                m_liste_journaux = m_liste_journaux.Where(x => x.Jc_actif == null || x.Jc_actif != "N").ToList();


            }
            catch (Exception excep)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", excep.ToString(), false, true, false);

            }
            finally
            {

                // Runs even after an error, so the loading state never stays on.
                m_isLoading = false;
                StateHasChanged();
            }
        }



        /// <summary>
        /// Calls the JavaScript function adjustGridContainerHeight, which the page's scripts must
        /// define; any failure is shown in the error dialog.
        /// </summary>
        async Task ResizeGrid()
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                StateHasChanged();
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);


            }
        }




        /// <summary>
        /// Creates the list if needed, then numbers the new line one past the highest existing
        /// number. A new row is added only when the list is empty or its highest-numbered line
        /// already has an account code; otherwise the last row is reopened for editing instead.
        /// </summary>
        async Task AjouterLigne()
        {
            try
            {
                int num_ligne = 1;

                if (m_lignes == null) { m_lignes = new List<ElemGuideSaisie>(); }

                if (m_lignes.Count > 0)
                {
                    num_ligne = m_lignes.Select(x => x.Eg_num_ligne).Max() + 1;

                }

                if (await VerifLignes(false))//Vérif que l'enregistement de la ligne est obligatoirement terminé avant de saisir une nouvelle ligne.
                {
                    if (m_lignes.Count == 0 || m_lignes.Where(x => x.Eg_num_ligne == m_lignes.Select(a => a.Eg_num_ligne).Max()).First().Eg_cpt_code != null)
                    {
                        ElemGuideSaisie lib = new()
                        {
                            Eg_num_ligne = num_ligne
                        };
                        m_lignes.Add(lib);
                        StateHasChanged();
                        // The grid is refreshed before the edit call, so the new row exists when
                        // the grid opens the cell.
                        await m_grid.Refresh();
                    }
                    

                    // The last list index stands for the new row, or for the incomplete one; this
                    // relies on the grid showing rows in list order.
                    await m_grid.EditCellAsync(m_lignes.Count - 1, "");
                }

            }
            catch (Exception excep)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", excep.ToString(), false, true, false);

            }
        }



        /// <summary>
        /// The header must pass VerifEntete before the first line is added.
        /// </summary>
        async Task DebuterSaisie()
        {
            try
            {
                if (await VerifEntete(false))
                {
                    await AjouterLigne();
                }

            }
            catch (Exception excep)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", excep.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }

        }



        /// <summary>
        /// Collects messages in st_err and sets a_retourner for any error; when it is set, the
        /// messages are shown and the result is false. An exception also gives false, after the
        /// error dialog. avantValidation is true when called from Enregistrer with validation.
        /// </summary>
        async Task<bool> VerifEntete(bool avantValidation)

        {
            string st_err = "";

            try
            {

                bool a_retourner = false;

                if (avantValidation)
                {

                }


                if (a_retourner == true)
                {
                    await MessageService.AfficherMessage("ERREURS DETECTEES", st_err);
                    return false;
                }
                else
                {

                    return true;

                }
            }
            catch (Exception excep)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", st_err + "\n" + excep.ToString(), false, true, false);
                return false;
            }
        }


        /// <summary>
        /// Uses the same pattern as VerifEntete over the lines; m_lignes must not be null, and both
        /// callers ensure this before calling.
        /// </summary>
        async Task<bool> VerifLignes(bool avantValidation)

        {
            string st_err = "";

            try
            {
                bool a_retourner = false;

                foreach (ElemGuideSaisie item in m_lignes)
                {
                    if (item.Eg_num_ligne > 1 && (item.Eg_num_ligne == m_lignes.Select(x => x.Eg_num_ligne).Max()))
                    {
                        if (item.Eg_cpt_code == null)
                        {
                            if (item.Eg_cpt_val != null)
                            {

                            }
                            else
                            {

                            }
                        }

                    }
                }

               

                if (avantValidation)
                {

                }


                if (a_retourner == true)
                {
                    await MessageService.AfficherMessage("ERREURS DETECTEES", st_err);
                    return false;
                }
                else
                {

                    return true;

                }
            }
            catch (Exception excep)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", st_err + "\n" + excep.ToString(), false, true, false);
                return false;
            }
        }



        /// <summary>
        /// Checks, in order, for a logged-in user, at least one line, the user's confirmation, then
        /// the header and the lines. Only then is the guide saved, and the result is true only when
        /// EnregistrerGuide returns true. valider is passed on to both checks.
        /// </summary>
        async Task<bool> Enregistrer(bool valider, bool message)
        {

            try
            {
                if (UtilisateurService.utilisateur == null)
                {
                    Snackbar.Add("Aucun utilisateur n'a été trouvé. Merci de vous connecter.", Severity.Error);
                    Snackbar.Configuration.PositionClass =
                    Defaults.Classes.Position.TopCenter;
                    return false;
                }

                if (m_lignes == null || m_lignes.Count <= 0)
                {
                    Snackbar.Add("Aucune ligne n'est à enregistrer", Severity.Warning);
                    Snackbar.Configuration.PositionClass =
                    Defaults.Classes.Position.TopCenter;
                    return false;
                }

                string st_question = "Etes-vous sur de vouloir enregistrer ce guide de saisie ?";
                // Refusing the question stops the save with a warning before any check runs.
                if (!await MessageService.PoserQuestionOuiNon("ENREGISTREMENT", st_question))
                {
                    Snackbar.Add("Vous avez annulé l'enregistrement.", Severity.Warning);
                    Snackbar.Configuration.PositionClass =
                    Defaults.Classes.Position.TopCenter;
                    return false;
                }

                if (!await VerifEntete(valider))
                {
                    return false;
                }

                if (!await VerifLignes(valider))
                {
                    return false;
                }
                else
                {
                    // A fresh timed token for the save, which replaces the load token as the one
                    // FermerPage cancels.
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    if (await GuideSaisie.EnregistrerGuide(m_guide, DataService, DialogService, m_cancellationToken.Token))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception excep)
            {

                // If the data service still holds a transaction when an exception arrives, it is
                // rolled back before the error is shown.
                if (DataService.m_currentTransaction != null)
                {
                    DataService.RollbackTransaction();
                }
                await ClassErreur.AfficheErreur(DialogService, "Erreur", excep.ToString(), false, true, false);
                return false;
            }

        }


        
        /// <summary>
        /// Empties the lines and the journal choice, then refreshes the grid and the page.
        /// </summary>
        async Task RazSaisie()
        {
            try
            {

                m_lignes.Clear();


                m_journal_sel = null;

                m_grid.Refresh();
                StateHasChanged();

            }
            catch (Exception excep)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", excep.ToString(), false, true, false);
            }
        }



        /// <summary>
        /// Finds the list line that has the same Eg_num_ligne as the saved data; First throws when
        /// none matches, and the catch shows that error.
        /// </summary>
        async Task AssignerDataElementListe(ElemGuideSaisie data)
        {
            try
            {
                ElemGuideSaisie ligne_a_remplir = m_lignes.Where(x => x.Eg_num_ligne == data.Eg_num_ligne).First();
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }
        }

        
        /// <summary>
        /// Raises the flag that makes CellSelectHandler skip its selections until OnCellEdit clears
        /// it.
        /// </summary>
        async Task TraiterColonneToucheEntree(ElemGuideSaisie ecr, int rowIndex, string nom_colonne_actuelle)
        {
            try
            {
                m_traiter_colonne_en_cours = true;


            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }
            finally
            {
                StateHasChanged();
            }
        }



        /// <summary>
        /// Stores the chosen journal for use by the header and by ComboJournKeyPressed.
        /// </summary>
        private async void OnComboBox_Journ_ValueSelect(Syncfusion.Blazor.DropDowns.SelectEventArgs<JournalComptable> args)
        {
            try
            {
                m_journal_sel = args.ItemData;
                StateHasChanged();
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }
        }



        /// <summary>
        /// Holds the last key released, as set by onkeyup.
        /// </summary>
        public string pressedKey { get; set; }

        public async Task onkeyup(KeyboardEventArgs args)
        {
            pressedKey = args.Key;
        }


        /// <summary>
        /// Enter with no journal chosen returns without a re-render; with one chosen, the page
        /// re-renders.
        /// </summary>
        public async void ComboJournKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    if (m_journal_sel == null)
                    {
                        return; ;
                    }
                    else
                    {
                        StateHasChanged();
                    }

                }
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }
        }


        public async void LibKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                { }
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }
        }



        /// <summary>
        /// Acts only while the grid is in edit mode: Enter on a named column finds the row and
        /// hands it to TraiterColonneToucheEntree, and F1 saves with validation.
        /// </summary>
        public async void KeyDownHandler(KeyboardEventArgs args, ElemGuideSaisie ecr, string nom_colonne_actuelle)
        {

            try
            {
                if ((m_grid.IsEdit))
                {
                    if (args.Key == "Enter")

                    {
                        // An empty column name means the key did not come from a known column, so
                        // nothing is handled.
                        if (string.IsNullOrEmpty(nom_colonne_actuelle))
                        {
                            return;
                        }

                        // Eg_num_ligne serves as the grid's primary key, so the row index comes
                        // from the line number.
                        int index_row = await m_grid.GetRowIndexByPrimaryKey(ecr.Eg_num_ligne);
                        await TraiterColonneToucheEntree(ecr, index_row, nom_colonne_actuelle);

                    }
                    else if (args.Key == "F1")
                    {
                        await Enregistrer(true, true);

                    }

                }
            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }

        }


        /// <summary>
        /// Re-entry guard for CellSavedHandler, set while a save is being handled.
        /// </summary>
        private bool m_selection_en_cours;

        /// <summary>
        /// Takes the first selected (row, cell) pair, maps the cell index to a field name and opens
        /// that cell for editing: for example, (2, 1) opens the second field of row 2. An empty
        /// selection throws on [0], and the catch shows it.
        /// </summary>
        public async Task CellSelectHandler(CellSelectEventArgs<ElemGuideSaisie> args)
        {
            try
            {
                if (m_traiter_colonne_en_cours)
                {
                    return;
                }

                var SelectedRowCellIndexes = await m_grid.GetSelectedRowCellIndexes();

                var CurrentEditRowIndex = SelectedRowCellIndexes[0].Item1;
                var CurrentEditCellIndex = SelectedRowCellIndexes[0].Item2;

                var ColFieldNames = await m_grid.GetColumnFieldNames();

                await m_grid.EditCell(CurrentEditRowIndex, ColFieldNames[CurrentEditCellIndex]);

            }

            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }
        }

        private bool m_isloading;

        private async void SupprimerEcritureSeletionnee()
        {
        }

      
        private async void OnActionBegin(ActionEventArgs<ElemGuideSaisie> args)
        {
        }


    
        private async void OnBeginEdit(BeginEditArgs<ElemGuideSaisie> args)
        {

        }


   
        /// <summary>
        /// Looks up the row, calls JavaScript with the column name, and always clears
        /// m_traiter_colonne_en_cours in finally, which ends the pause that Enter handling started.
        /// </summary>
        private async void OnCellEdit(CellEditArgs<ElemGuideSaisie> args)
        {

            try
            {
                int index_row = await m_grid.GetRowIndexByPrimaryKeyAsync(args.Data.Eg_num_ligne);


                // The JavaScript function "select" must be defined in the page's scripts.
                await JSRuntime.InvokeVoidAsync("select", args.ColumnName);

                if (args.ColumnName == "Reference")

                {
                    if (args.Value != null)
                    {
                    }

                    else
                    {
                    }
                }

            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }
            finally
            {
                m_traiter_colonne_en_cours = false;

            }

        }


        /// <summary>
        /// The guard flag stops a nested call from handling another save while this one is
        /// awaiting; finally always resets it. The saved data is then matched to its list line by
        /// AssignerDataElementListe.
        /// </summary>
        private async Task CellSavedHandler(CellSavedArgs<ElemGuideSaisie> args)
        {
            try
            {
                if (m_selection_en_cours)
                {
                    return;
                }


                m_selection_en_cours = true;

                int rowIndex = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Eg_num_ligne);

                await AssignerDataElementListe(args.Data);

            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }
            finally
            {
                m_selection_en_cours = false;
            }
        }


       
        private async void RowBound(RowDataBoundEventArgs<ElemGuideSaisie> args)
        {
        }


       
        /// <summary>
        /// Returns early when there are no event arguments or no row data.
        /// </summary>
        private async void CustomizeCell(QueryCellInfoEventArgs<ElemGuideSaisie> args)
        {

            try
            {
                if (args == null)
                {
                    return;
                }
                ElemGuideSaisie ecr = args.Data;
                if (ecr == null)
                {
                    return;
                }

            }
            catch (Exception err)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", err.ToString(), false, true, false);

            }
        }

    }


}
