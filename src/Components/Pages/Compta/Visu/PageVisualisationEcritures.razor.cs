/*
 * A Blazor page for users in the listed roles that shows accounting entries in per-user tabs. It
 * lets them select rows, move an entry to another account or client, find amounts that match for
 * lettering, and export a tab. OnInitializedAsync hooks navigation events and reads the display
 * mode from the query string. The first render loads the company, then the fiscal year (from
 * session storage or a dialog), then the account or client lists, then keyboard hooks and the grid
 * height through JavaScript. Leaving is blocked while any tab holds edited entries, and closing
 * cancels and clears the shared CancellationTokenSource.
 */
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Services;
using ClosedXML.Excel;
using MethodBoundaryAspect.Fody.Attributes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Microsoft.JSInterop;
using MudBlazor;
using Serilog;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using static BraleZo.Siteweb.Classe.Divers.Constantes;

namespace BraleZo.Siteweb.Components.Pages.Compta.Visu
{
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    public partial class PageVisualisationEcritures : ComponentBase, IDisposable
    {
        public int m_UserIndex = 0;
        /// <summary>
        /// When this flag is true, the next OnAfterRenderAsync clears it and calls StateHasChanged,
        /// which asks for one more render after the current one has finished.
        /// </summary>
        private bool m_stateHasChanged = false;
        private bool m_showCloseIcon = false;
        private bool m_loading_ecritures = false;
        private IEnumerable<PlanComptable> m_listePlanComptable;
        private IEnumerable<Client_Affichage> m_listeClientAffichage;
        private IDialogReference registration;
        private IDisposable? m_locationChangingRegistration;
        /// <summary>
        /// One source is shared by the company lookup and the SQL updates, and a new timeout-bound
        /// source replaces it before each request. FermerPage cancels it, disposes it and sets the
        /// field to null.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        /// <summary>
        /// Holds the fiscal year taken from the "ExerciceComptable" session entry or picked in
        /// DialogExerciceComptable; it is set before RecupPlanComptable_Client runs.
        /// </summary>
        private ExerciceComptable m_exerciceCompt;
        private PlanComptable m_planComptable;
        private Client_Affichage m_clientAffichage;
        private MudDataGrid<EcritureComptable> m_ecritures_comptables_dataGrid;
        /// <summary>
        /// Although this is a parameter, ChargerPage overwrites it from the "mode" query value.
        /// ModifCompteEcriture uses it to choose between the account-plan dialog (GENERAL) and the
        /// client dialog.
        /// </summary>
        [Parameter]
        public MODE_AFFICHAGE m_modeAffichage { get; set; }
        private DotNetObjectReference<PageVisualisationEcritures>? m_this;
        private Action? m_cleanup;
        private bool m_isloading = false;
        private DotNetObjectReference<PageVisualisationEcritures> m_dotNetHelper;
        private bool isSelecting = false;


        /// <summary>
        /// Each assignment calls StateHasChanged, so the loading indicator is redrawn as soon as
        /// the flag flips.
        /// </summary>
        private bool m_Loading_ecritures
        {
            get { return m_loading_ecritures; }
            set
            {
                m_loading_ecritures = value; StateHasChanged();
            }
        }
        private List<PlanComptable> m_liste_plansComptables_filtres { get; set; }
        private List<Client_Affichage> m_liste_clientAffichage_filtres { get; set; }
        /// <summary>
        /// Like m_Loading_ecritures, each set triggers a render, so ChargerPage's true/false pair
        /// shows and then hides the loading state.
        /// </summary>
        private bool m_isLoading
        {
            get { return m_isloading; }
            set { m_isloading = value; StateHasChanged(); }
        }

        //========================================================================
        // GESTION DES ECRITURES
        //========================================================================
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // The LocationChanged subscription lets FermerPage run once navigation has
                // completed. FermerPage removes this subscription itself.
                NavigationManager.LocationChanged += OnLocationChanged;
                // The registration is kept so Dispose can remove the changing handler; this is the
                // handler that can veto navigation.
                m_locationChangingRegistration = NavigationManager.RegisterLocationChangingHandler(LocationChangingHandler);
                // ChargerPage is async void and is not awaited. On its success path it has no
                // await, so m_modeAffichage is already set when this line returns.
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
                // The user context, keyboard hooks and grid sizing use JS interop and protected
                // session storage, so they run once, after the first render. The user context is
                // loaded first, so company, fiscal year and lists exist before the keyboard
                // handlers start.
                if (firstRender)
                {
                    await InitializeUserContext();
                    await InitKeyboardEvents();
                    await AdjustDataGridHeightAsync();
                }

                if (m_stateHasChanged)
                {
                    m_stateHasChanged = false;
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
            }
        }
        private async ValueTask LocationChangingHandler(LocationChangingContext arg)
        {
            try
            {
                bool modificationsEnCours = false;
                // Every tab is checked, so a single edited tab is enough to require confirmation.
                foreach (Tab_EcrituresComptables tab in m_UserTabs)
                {
                    // Get the modified EcrituresComptable items
                    List<EcritureComptable> modifiedEcritures = tab.m_Ecritures_Comptable
                        .Where(e => tab.m_OriginalEcritures_Comptable.Any(o => o.Ec_id == e.Ec_id && !ComparerEcrituresComptable(e, o)))
                        .ToList();

                    if (modifiedEcritures != null && modifiedEcritures.Count != 0)
                    {
                        modificationsEnCours = true;
                    }
                }

                // If there are any modified items, show the MessageBox
                if (modificationsEnCours)
                {
                    // ShowMessageBox yields true for "Valider", false for "Annuler" and null when
                    // the close button is used.
                    bool? messageBoxResult = await DialogService.ShowMessageBox("Confirmation",
                    (MarkupString)"Vous avez des modifications qui ne sont pas enregistrées, voulez-vous vraiment quitter ?",
                    "Valider",
                    "Annuler", options: new DialogOptions
                    {
                        BackdropClick = false,
                        CloseButton = true
                    });

                    // Only an explicit "Valider" lets navigation proceed; cancelling or closing
                    // the box keeps the user on the page.
                    if (messageBoxResult == null || messageBoxResult == false)
                    {
                        arg.PreventNavigation();
                    }
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// As an async void event handler, this must catch its own exceptions; otherwise they would
        /// surface outside the component.
        /// </summary>
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                // FermerPage also runs from Dispose. A second call finds m_cancellationToken
                // already null and only repeats the unsubscribe, which does nothing for a handler
                // that is no longer attached.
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
                // The changing handler is unregistered before FermerPage runs, so closing the page
                // no longer prompts about unsaved edits.
                m_locationChangingRegistration?.Dispose();
                m_locationChangingRegistration = null;
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancel runs only while no cancellation has been requested yet. A source
                        // that was already disposed throws ObjectDisposedException, which the
                        // catch below ignores.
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
                        // Ignore si le CancellationTokenSource est déjà disposé
                    }
                    // Disposing and then nulling the field means later calls to FermerPage or
                    // ModifCompteEcriture start from a clean state.
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }
                // This undoes InitKeyboardEvents from the first render.
                await DisableKeyboardEvents();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }
        private async void ChargerPage()
        {
            m_isLoading = true;

            try
            {
                // RECUPERE LES PARAMETRES DANS UTLR
                try
                {
                    Uri url = new Uri(NavigationManager.Uri);
                    Dictionary<string, StringValues> queryParams = QueryHelpers.ParseQuery(url.Query);

                    // A missing "mode" yields an empty string, which fails to parse and so selects
                    // GENERAL. Enum.TryParse here is case-sensitive and also accepts numeric text.
                    string modeAffich = queryParams.TryGetValue("mode", out StringValues eventType) ? eventType.ToString() : string.Empty;

                    if (Enum.TryParse(modeAffich, out MODE_AFFICHAGE modeTotal))
                    {
                        m_modeAffichage = modeTotal;
                    }
                    else
                    {
                        m_modeAffichage = MODE_AFFICHAGE.GENERAL;
                    }
                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }

            }



            finally
            {
                // The finally resets the flag even when reading the query fails, so the loading
                // state cannot stay on.
                m_isLoading = false;
            }
        }
        /// <summary>
        /// The flow is: check that the entry may still be changed, let the user pick a target in a
        /// dialog, update one row inside a transaction, then reload the tab through
        /// UpdateEcritures.
        /// </summary>
        private async void ModifCompteEcriture(EcritureComptable ecriture, Tab_EcrituresComptables tab)
        {
            // A fresh source with the query timeout is created before the company is read, since
            // the one set in InitializeUserContext may have expired. FermerPage sets the field to
            // null.
            try
            {
                // INITIALISATION DE LA SOCIETE
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                Societe.RecupSociete(DataService, DialogService, m_cancellationToken.Token);

                // An entry is editable only when all of these hold: it is not attached to a closed
                // fiscal year (Ec_exo_cpt null), it is dated strictly after the company's
                // creation, lock and situation dates, and it has no lettering. Example: lock date
                // 31 March and entry date 15 March goes to the refusal message.
                if ((ecriture.Ec_exo_cpt == null) && !(ecriture.Ec_date_ecr <= Societe.Societe_en_cours.Soc_date_creation || ecriture.Ec_date_ecr <= Societe.Societe_en_cours.Soc_verrou || ecriture.Ec_date_ecr <= Societe.Societe_en_cours.Soc_date_situation) && string.IsNullOrEmpty(ecriture.Ec_lettrage))
                {
                    // ouverture d'une fenêtre de dialogue pour choisir un nouveau compte 
                    if (m_modeAffichage == MODE_AFFICHAGE.GENERAL)
                    {
                        IDialogReference dialogReference = await DialogService.ShowAsync<DialogPlanComptable>("Sélection", new DialogParameters
                    {
                        {"m_afficheOption", false }
                    }, options: new DialogOptions
                    {
                        BackdropClick = false,
                        CloseButton = true,
                        MaxWidth = MaxWidth.Medium,
                        FullWidth = true
                    });
                        // The dialog returns a nullable tuple that is null when it closes without
                        // a choice. Only selectedPlan is read here.
                        var result = await dialogReference.GetReturnValueAsync<(PlanComptable selectedPlan, IEnumerable<PlanComptable> listePlanComptable, IEnumerable<PlanComptable>, ExerciceComptable)?>();
                        if (result != null && result.Value.selectedPlan != null)
                        {
                            PlanComptable planComptableSelect = result.Value.selectedPlan;

                            // REQUETE SQL
                            // Créez un nouveau CancellationTokenSource avec un délai d'expiration
                            m_cancellationToken = new CancellationTokenSource();
                            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                            // The update passes DataService.m_currentTransaction, so it runs
                            // inside this transaction; it is committed on success and rolled back
                            // in the catch.
                            await DataService.BeginTransactionAsync();
                            try
                            {
                                // REQUETE SQL
                                string requete = "UPDATE ecriture_comptable SET ec_poste = @poste WHERE ec_id = @id";

                                // Exécutez la requête avec les paramètres
                                await DataService.ExecuteAsync(requete, m_cancellationToken.Token, new { poste = planComptableSelect.Pc_poste, id = ecriture.Ec_id }, DataService.m_currentTransaction);

                                DataService.CommitTransaction();

                                await DialogService.ShowMessageBox("Succès !", "L'écriture a bien été changée de compte !");

                                // REMPLACE ET MET A JOUR EN LOCAL
                                await UpdateEcritures(tab, tab.m_Ecritures_Comptable.First().Ec_poste);

                            }
                            catch (Exception ex)
                            {
                                // On failure, the rollback happens before the error dialog, and
                                // the success message is not shown.
                                DataService.RollbackTransaction();
                                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la modification du compte de l'écriture", ex.ToString());
                            }
                        }
                    }
                    else
                    {
                        IDialogReference dialogReference = await DialogService.ShowAsync<DialogClientAffichage>("Sélection", new DialogParameters
                    {
                        {"m_afficheOption", false }
                    }, options: new DialogOptions
                    {
                        BackdropClick = false,
                        CloseButton = true,
                        MaxWidth = MaxWidth.Medium,
                        FullWidth = true
                    });
                        // The client dialog returns the same nullable tuple shape, with
                        // Client_Affichage items; only the selected client is used.
                        var result = await dialogReference.GetReturnValueAsync<(Client_Affichage selectedPlan, List<Client_Affichage> listePlanComptable, List<Client_Affichage>, ExerciceComptable)?>();
                        if (result != null && result.Value.selectedPlan != null)
                        {
                            Client_Affichage clientAffichageSelect = result.Value.selectedPlan;

                            // REQUETE SQL
                            // Créez un nouveau CancellationTokenSource avec un délai d'expiration
                            m_cancellationToken = new CancellationTokenSource();
                            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                            await DataService.BeginTransactionAsync();
                            try
                            {
                                // REQUETE SQL

                                string requete = "UPDATE ecriture_client SET ec_client = @client WHERE ec_id = @id";

                                // Exécutez la requête avec les paramètres
                                await DataService.ExecuteAsync(requete, m_cancellationToken.Token, new { client = clientAffichageSelect.Cc_Id, id = ecriture.Ec_id }, DataService.m_currentTransaction);

                                DataService.CommitTransaction();

                                await DialogService.ShowMessageBox("Succès !", "L'écriture a bien été changée de compte !");

                                // REMPLACE ET MET A JOUR EN LOCAL
                                await UpdateEcritures(tab, tab.m_Ecritures_Comptable.First().Ec_Client);

                            }
                            catch (Exception ex)
                            {
                                DataService.RollbackTransaction();
                                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la modification du compte de l'écriture", ex.ToString());
                            }
                        }
                    }


                }
                else
                {
                    // This refusal covers every failed rule: lettered entries, entries in a fiscal
                    // year, and entries on or before any company date.
                    await DialogService.ShowMessageBox("Information", "Vous ne pouvez pas modifier cette écriture", "Ok",
                        options: new DialogOptions
                        {
                            BackdropClick = false,
                            CloseButton = true
                        });
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la modification du compte de l'écriture", ex.ToString());
            }
        }
        private async Task AdjustDataGridHeightAsync()
        {
            // The page's scripts must define a global adjustMudDataGridHeight function; it is
            // called only once, on first render.
            await JSRuntime.InvokeVoidAsync("adjustMudDataGridHeight");
        }
        private async void OnOutilsSelection(string value, Tab_EcrituresComptables tab)
        {
            try
            {
                // Values come from the "Outils" selector; unknown values fall through and do
                // nothing.
                switch (value)
                {
                    case "Date_saisie":
                        AfficherDatesSaisie();
                        break;
                    case "CSV":
                        ExportVersCSV(tab);
                        break;
                    case "Excel":
                        ExportVersExcel(tab);
                        break;
                    case "PDF":
                        ExportVersPDF(tab);
                        break;
                    default:
                        break;
                }
                // After every choice, including unknown ones, the selector is put back on "Outils"
                // so the tab shows its default label again.
                tab.m_OutilsSelection = "Outils"; // Reset to default option
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'exportation", ex.ToString());

            }
        }
        /// <summary>
        /// Builds the CSS class list for a grid row. A lettered row gives "lettrage", and a
        /// selected row appends " selected". A row in the match list gets "matched", which replaces
        /// both. Examples: lettered and selected gives "lettrage selected"; selected only gives "
        /// selected".
        /// </summary>
        private string GestionColonne(EcritureComptable ecriture, int index, Tab_EcrituresComptables tab)
        {
            try
            {
                string colonne = string.Empty;
                if (tab == null)
                {
                    colonne = string.Empty;
                }
                else
                {
                    if (tab.m_LettreesEcritures_Comptable.Contains(ecriture))
                    {
                        colonne = "lettrage";
                    }
                }

                if (tab.m_SelectedEcritures_Comptable.Contains(ecriture))
                {
                    colonne += " selected";
                }
                if (tab.m_matchListeComptable != null)
                {
                    if (tab.m_matchListeComptable.Contains(ecriture))
                    {
                        colonne = "matched";
                    }
                }

                return colonne;
            }
            catch (Exception ex)
            {
                // The method is synchronous, so the error display is started without awaiting it,
                // and the row falls back to no class.
                ClassErreur.AfficheErreur(DialogService, "Erreur lors de la gestion des colonnes", ex.ToString());
                return string.Empty;
            }
        }
        private async void GestionClickEvent(DataGridRowClickEventArgs<EcritureComptable> ecritureArgs, Tab_EcrituresComptables tab)
        {
            try
            {
                EcritureComptable ecriture = ecritureArgs.Item;
                // GestionClick is async void and is not awaited; its own try/catch reports its
                // errors.
                GestionClick(tab, ecriture);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        private async void GestionClick(Tab_EcrituresComptables tab, EcritureComptable ecriture)
        {
            try
            {
                if (tab is null)
                {
                    return;
                }
                // The clicked row's index is recorded before the permission check, so it is
                // updated even when the click is refused.
                tab.m_index_ligne_selectionnee = tab.m_Ecritures_Comptable.IndexOf(ecriture);
                // Locked entries are refused only in the two lettering modes; in other modes they
                // can still be selected.
                if (!PeutModifierEcriture(ecriture))
                {
                    if (tab.m_selection == "Correction lettrage pointage" || tab.m_selection == "Lettrage pointage")
                    {
                        await DialogService.ShowMessageBox("Information", "Vous ne pouvez pas modifier des comptes commençant par 512 ou des écritures des années précédentes.", "Ok",
                        options: new DialogOptions
                        {
                            BackdropClick = false,
                            CloseButton = true
                        });
                        return;
                    }
                }
                // Selection toggles and holds at most one row. With [A] selected, clicking B gives
                // [B], and clicking B again gives [].
                if (tab.m_SelectedEcritures_Comptable.Contains(ecriture))
                {
                    tab.m_SelectedEcritures_Comptable.Remove(ecriture);
                }
                else
                {
                    tab.m_SelectedEcritures_Comptable.Clear();
                    tab.m_SelectedEcritures_Comptable.Add(ecriture);

                }

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Looks for single entries that would balance the current lettering total. A negative
        /// total searches debit entries of its absolute value; zero or positive searches credits.
        /// Example: total -120.50 looks for unlettered "D" entries of exactly 120.50. Each call
        /// replaces the previous list, and GestionColonne paints those rows "matched".
        /// </summary>
        private void ChercheMatch(Tab_EcrituresComptables tab)
        {
            try
            {
                string deb_cred;
                decimal montant = 0;
                if (tab.m_let_total < 0)
                {
                    montant = tab.m_let_total * (-1);
                    deb_cred = "D";
                }
                else
                {
                    montant = tab.m_let_total;
                    deb_cred = "C";
                }
                tab.m_matchListeComptable = new List<EcritureComptable>();
                foreach (EcritureComptable ecriture in tab.m_Ecritures_Comptable)
                {
                    if (ecriture.Ec_deb_cred == deb_cred && ecriture.Ec_montant == montant && string.IsNullOrEmpty(ecriture.Ec_lettrage))
                    {
                        tab.m_matchListeComptable.Add(ecriture);
                    }
                }
            }
            catch (Exception ex)
            {
                // As in GestionColonne, the error display is started without being awaited because
                // this method is synchronous.
                ClassErreur.AfficheErreur(DialogService, "Erreur lors de la recherche de montant", ex.ToString());
            }
        }

        private async void DoubleClick(MouseEventArgs args, EcritureComptable? item, Tab_EcrituresComptables tab)
        {
            try
            {
                if (item is null)
                {
                    return;
                }
                // Double-click does lettering only while the tab is in one of the two lettering
                // modes; in any other mode it is ignored.
                if ((tab.m_selection != "Correction lettrage pointage" && tab.m_selection != "Lettrage pointage"))
                {
                    return;
                }

                await GestionLettrage(item, tab);
                // After lettering, the item leaves the selected set, so GestionColonne no longer
                // adds " selected" to its row.
                tab.m_SelectedEcritures_Comptable.Remove(item);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());

            }
        }
        private async Task InitializeUserContext()
        {
            try
            {
                // Created here first, with the query timeout, because RecupSociete reads this
                // token.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                Societe.RecupSociete(DataService, DialogService, m_cancellationToken.Token);


                // Protected session storage reports Success false when the "ExerciceComptable" key
                // is absent or cannot be read back. In that case the user must choose a fiscal
                // year.
                ProtectedBrowserStorageResult<ExerciceComptable> Exo_CompRequete = await ProtectedSessionStore.GetAsync<ExerciceComptable>("ExerciceComptable");
                if (!Exo_CompRequete.Success)
                {
                    // The backdrop, the close button and Escape are all disabled, so the dialog
                    // can only be left through its own buttons.
                    var dialogExoSoc = DialogService.Show<DialogExerciceComptable>("Selection d'exercice comptable", new DialogOptions
                    {
                        BackdropClick = false,
                        CloseButton = false,
                        CloseOnEscapeKey = false,
                        MaxWidth = MaxWidth.ExtraSmall,
                        FullWidth = true
                    });

                    var result = await dialogExoSoc.Result;
                    // If the dialog is cancelled or returns no data, m_exerciceCompt stays unset
                    // and the account and client lists are not loaded.
                    if (!result.Canceled && result.Data != null)
                    {
                        m_exerciceCompt = (ExerciceComptable)result.Data;

                        await RecupPlanComptable_Client();
                    }
                }
                else
                {
                    // A stored fiscal year skips the dialog and goes straight to loading the
                    // lists.
                    m_exerciceCompt = Exo_CompRequete.Value;
                    await RecupPlanComptable_Client();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

    }
}
