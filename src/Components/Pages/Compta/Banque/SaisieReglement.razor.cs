/*
 * Records a bank payment to a third-party account as a pair of accounting entries, either as a
 * standalone page or inside a MudBlazor dialog. On load it takes any prefilled date, label, bank
 * and account from the parameters, reads the start of the open fiscal year, and opens chooser
 * dialogs for the bank and the account when they were not supplied. The user moves through the
 * fields with Enter, from date to amount, label, invoice reference and cheque number, and Enter on
 * the last field saves. Saving validates the input, builds a bank credit and an account debit for
 * the same amount, and inserts both in one transaction under a shared entry number. One
 * cancellation token source, timed by Constantes.m_timeOut_requete, is shared by the queries and
 * cancelled when the page closes.
 */
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta.Banque;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using BraleZo.Siteweb.Providers;
using Blazored.LocalStorage;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace BraleZo.Siteweb.Components.Pages.Compta.Banque
{
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    [Route("/saisie_reglement")]
    public partial class PageSaisieReglement : ComponentBase
    {
        [Inject] CircuitStateService CircuitStateService { get; set; } = null!;

        [Inject] private IUpdateService UpdateService { get; set; } = null!;
        [Inject] private IMessageService MessageService { get; set; } = null!;
        [Inject] private PDFService PDFService { get; set; } = null!;
        [Inject] private ODSService ODSService { get; set; } = null!;
        [Inject] private CSVService CSVService { get; set; } = null!;
        [Inject] private ExcelService ExcelService { get; set; } = null!;
        [Inject] private IEmailService EmailService { get; set; } = null!;
        [Inject] private IFileDownloadService FileDownloadService { get; set; } = null!;
        [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = null!;
        [Inject] private IDataService DataService { get; set; } = null!;
        [Inject] private IThemeService ThemeService { get; set; } = null!;
        [Inject] private AuthService AuthService { get; set; } = null!;
        [Inject] private UtilisateurService UtilisateurService { get; set; } = null!;
        [Inject] private ParametresService ParametresService { get; set; } = null!;
        [Inject] private IUtilService UtilService { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private ILocalStorageService LocalStorage { get; set; } = null!;
        [Inject] private HttpClient HttpClient { get; set; } = null!;
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = null!;
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
        [CascadingParameter] MudDialogInstance MudDialog { get; set; } = null!;
        [Inject] SfDialogService DialogSfService { get; set; } = null!;
        /// <summary>
        /// Component references assigned from the markup and used here only to move, remove or
        /// apply focus as the user walks the fields with Enter.
        /// </summary>
        private SfDatePicker<DateTime> m_champ_date = null!;
        private MudTextField<string> m_champ_montant = null!;
        private MudTextField<string> m_champ_lib = null!;
        private MudTextField<string> m_champ_fac = null!;
        private MudTextField<string> m_champ_num_cheq = null!;
        /// <summary>
        /// Start date of the fiscal year whose ec_cloture is null, filled by RecupDebutExercice; it
        /// stays at today when that query throws.
        /// </summary>
        DateTime m_Date_Debut_Exercice = DateTime.Today;
        /// <summary>
        /// Payment date written to both entries; seeded from m_date_fac, updated by the date
        /// picker, and kept by Raz so consecutive payments share it.
        /// </summary>
        DateTime m_Date_reglement = DateTime.Today;
        bool m_stateHasChanged = false;
        /// <summary>
        /// Display text built as bank name then poste when a bank is picked in RecupBanque; it
        /// stays empty when the bank comes in as a parameter.
        /// </summary>
        string m_lib_banque = "";
        bool m_showCloseIcon;
        /// <summary>
        /// Cheque number stored as ec_ref on both rows; after a save where the user continues, it
        /// is advanced by one when it is numeric.
        /// </summary>
        string m_cheq_num = "";
        bool m_loading_ecritures = false;
        /// <summary>
        /// Replaced with a fresh source by RecupDebutExercice and by Enregistrer, each of which
        /// arms it to cancel after the configured timeout; FermerPage cancels and disposes it.
        /// </summary>
        CancellationTokenSource? m_cancellationToken = null;
        bool m_isloading;
        /// <summary>
        /// Setters call StateHasChanged on every assignment so a loading indicator redraws at once
        /// instead of waiting for the next render.
        /// </summary>
        bool m_Loading_ecritures
        {
            get
            {
                return m_loading_ecritures;
            }
            set
            {
                m_loading_ecritures = value;
                StateHasChanged();
            }
            
        }
        bool m_isLoading
        {
            get
            {
                return m_isloading;
            }
            set
            {
                m_isloading = value;
                StateHasChanged();
            }
        }
        /// <summary>
        /// Optional prefill values from a caller; ChargerPage asks for a bank or an account only
        /// when m_banque or m_tiers is null.
        /// </summary>
        [Parameter] public DateTime? m_date_fac { get; set; }
        [Parameter] public BanqueSociete m_banque { get; set; } = null!;
        [Parameter] public PlanComptable m_tiers { get; set; } = null!;
        [Parameter] public string m_tiers_lib { get; set; } = null!;
        [Parameter] public decimal m_montant { get; set; }
        [Parameter] public string m_libelle { get; set; } = null!;
        [Parameter] public string m_ref_fac { get; set; } = null!;

        /// <summary>
        /// When true, a successful save shows a confirmation and closes the hosting dialog instead
        /// of offering another entry.
        /// </summary>
        [Parameter] public bool Fermer_page { get; set; }
        
        /// <summary>
        /// ChargerPage is async void and is not awaited, so initialization returns while the load
        /// and its chooser dialogs are still running; m_isLoading tracks that work.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Focus is given only on the first render because the date picker reference is assigned
        /// only after the component has rendered once.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if(firstRender is false)
                {
                    return;
                }

                await m_champ_date.FocusAsync();



            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Navigating away runs the same cleanup as Dispose, through FermerPage.
        /// </summary>
        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true);

            }
        }

        public async void Dispose()
        {
            try
            {
                FermerPage(); 

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Unsubscribes from navigation events, then cancels and disposes any query token. It can
        /// run twice, once on navigation and once from Dispose; nulling the source makes the second
        /// pass skip the token block, and removing a handler that is no longer attached does
        /// nothing.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;
                if (m_cancellationToken is not null)
                {
                    try
                    {
                        // Cancel is requested only when not already requested; touching a source
                        // that was disposed throws ObjectDisposedException, which is ignored so
                        // disposal and nulling still happen.
                        if (m_cancellationToken.IsCancellationRequested is false)
                            if (m_cancellationToken.Token.IsCancellationRequested is false)
                                m_cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException) { }
                    m_cancellationToken.Dispose();
                    m_cancellationToken = null;
                }


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Applies the prefilled values, then fetches what is missing in order: fiscal year start,
        /// bank, account, and finally focuses the date. m_isLoading is cleared in finally, so the
        /// loading state ends even after an error.
        /// </summary>
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                if(m_date_fac.HasValue)
                    m_Date_reglement = m_date_fac.Value;

                // A passed label moves into m_libelle and the display text is rebuilt as poste,
                // colon, label; for example poste 411000 with label "VENTES" gives "411000 :
                // VENTES".
                if(m_tiers_lib is not null)
                {
                    m_libelle = m_tiers_lib;
                    m_tiers_lib = m_tiers.Pc_poste.ToString() + " : " + m_libelle;
                }

                


                // The bank and account choosers open one after the other, only for values the
                // caller did not supply; a cancelled bank choice leaves m_banque null, which
                // Enregistrer then refuses.
                await RecupDebutExercice();
                if (m_banque is null)
                    await RecupBanque();
                    
                if(m_tiers is null)
                    await RecupPlanComptable();

                await m_champ_date.FocusAsync();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
            finally
            {
                m_isLoading = false;

            }
        }
        /// <summary>
        /// Clears the account, amount and invoice reference for the next payment while keeping the
        /// date, bank, label and cheque number; Enregistrer reopens the account chooser right
        /// after, which replaces the label.
        /// </summary>
        private async Task Raz()
        {
            try
            {
                m_tiers = null;
                m_tiers_lib = "";
                m_montant = 0m;
                m_ref_fac = "";
                StateHasChanged();
                await m_champ_date.FocusAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        
       
        /// <summary>
        /// Reads ec_debut of the fiscal year with no closing date and uses the first row returned.
        /// With no matching row, FirstOrDefault yields DateTime.MinValue, which becomes both the
        /// result and m_Date_Debut_Exercice; on an exception the method returns today and leaves
        /// the field unchanged.
        /// </summary>
        private async Task<DateTime> RecupDebutExercice()
        {
            DateTime date = DateTime.Today;
            
            try
            {
                
                string sql_command = "SELECT ec_debut from exercice_comptable where ec_cloture is null ";
                m_cancellationToken = new();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                IEnumerable<DateTime> resultat = await DataService.QueryAsync<DateTime>(sql_command, m_cancellationToken.Token);
                if(resultat is not null)
                {
                    List<DateTime> liste = resultat.ToList();
                    date = liste.FirstOrDefault().Date;
                    m_Date_Debut_Exercice = date;
                }


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
            finally
            {
                StateHasChanged();
                
            }
            return date;
        }
        /// <summary>
        /// Opens the bank chooser as a modal that ignores backdrop clicks; a confirmed choice sets
        /// m_banque and its display text, while cancel or empty data leaves both as they were.
        /// </summary>
        private async Task RecupBanque()
        {
            try
            {
               
                var dialog = await DialogService.ShowAsync<DialogChoixBanque>("Selection de la banque", new MudBlazor.DialogOptions()
                {
                    CloseButton = true,
                    MaxWidth = MaxWidth.Medium,
                    FullWidth = true,
                    BackdropClick = false
                    
                });
           
                var result = await dialog.Result;
                if (!result.Canceled && result.Data is not null)
                {
                    m_banque = (BanqueSociete)result.Data;
                    m_lib_banque = m_banque.Bs_nom + " " + m_banque.Bs_poste.ToString();
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
            finally
            {
                StateHasChanged();
                
            }
        }
        /// <summary>
        /// Opens the account chooser with m_poste_filtre set to 4. A selection sets the account,
        /// its display text as intitulé then poste, and the entry label to the intitulé, replacing
        /// any earlier label; a null result changes nothing.
        /// </summary>
        private async Task RecupPlanComptable()
        {
            try
            {
                var parametres = new DialogParameters
                {
                    { "m_poste_filtre", 4 }
                };
                var options = new MudBlazor.DialogOptions()
                {
                    CloseButton = true,
                    MaxWidth = MaxWidth.Medium,
                    FullWidth = true,
                    BackdropClick = false

                };
                var dialog = await DialogService.ShowAsync<DialogPlanComptable2>("Selection de plan comptable", parametres, options);

                var result = await dialog.GetReturnValueAsync<PlanComptable>();

                if (result is not null)
                {
                    
                    m_tiers = result;
                    m_tiers_lib = m_tiers.Pc_intitule + " " + m_tiers.Pc_poste.ToString();
                    m_libelle = m_tiers.Pc_intitule;
                    StateHasChanged();
                }
                    
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        
        /// <summary>
        /// Accepts a dot as decimal separator by turning it into a comma before parsing with the
        /// current culture; under a comma-decimal culture "12.50" becomes 12.50. Input that does
        /// not parse leaves m_montant unchanged.
        /// </summary>
        private async Task ChangerPoint(string inputValue)
        {
            try
            {
                if (decimal.TryParse(inputValue.Replace(".", ","), out decimal decimalValue))
                {
                    m_montant = decimalValue;
                    StateHasChanged();
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        private async Task Annuler()
        {
        }

        /// <summary>
        /// Validates the input, builds the two entries, inserts them in one transaction, then
        /// either closes the dialog or offers another entry. The outer catch only reports errors
        /// that escape the inner one.
        /// </summary>
        private async Task Enregistrer()
        {
            try
            {
                try
                {
                    bool result_bool;
                    
                    m_cancellationToken = new();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    // Checks run in this order and the first failure stops the save: a positive
                    // amount, a date accepted by VerificationComptable.VerifierDate, a selected
                    // account, a selected bank.
                    if(m_montant <= 0)
                    {
                        await DialogService.ShowMessageBox("Problème montant", "Vous devez saisir un montant supérieur à 0 !", "Ok", options: new MudBlazor.DialogOptions()
                        {
                            CloseButton = true,
                            BackdropClick = false

                        });
                        return;
                    }
                    result_bool = await VerificationComptable.VerifierDate(m_Date_reglement, DataService, DialogService);
                    if (result_bool is false)
                        return;

                    
                    

                    if(m_tiers is null)
                    {
                        await DialogService.ShowMessageBox("Problème de tiers non trouvé", "Vous devez sélectionner un poste de tiers !", "Ok", options: new MudBlazor.DialogOptions()
                        {
                            CloseButton = true,
                            BackdropClick = false

                        });
                        return;
                    }
                    if(m_banque is null)
                    {
                        await DialogService.ShowMessageBox("Problème de banque non trouvée", "Vous devez sélectionner une banque!", "Ok", options: new MudBlazor.DialogOptions()
                        {
                            CloseButton = true,
                            BackdropClick = false

                        });
                        return;
                    }

                    // The bank poste is credited and the account poste debited for the same amount
                    // in the bank's journal, so the two rows balance.
                    List<EcritureComptable> listecr = new();

                    EcritureComptable ec_banque = new()
                    {
                        Ec_journal = m_banque.Bs_journal,
                        Ec_date_ecr = m_Date_reglement.Date,
                        Ec_montant = m_montant,
                        Ec_deb_cred = "C",
                        Ec_libelle = m_libelle,
                        Ec_poste = m_banque.Bs_poste,

                    };

                    listecr.Add(ec_banque);

                    EcritureComptable ec_tiers = new()
                    {
                        Ec_journal = m_banque.Bs_journal,
                        Ec_date_ecr = m_Date_reglement.Date,
                        Ec_montant = m_montant,
                        Ec_deb_cred = "D",
                        Ec_libelle = m_libelle,
                        Ec_poste = m_tiers.Pc_poste,
                    };

                    listecr.Add(ec_tiers);

                    // Both entries are checked against existing entries before anything is
                    // written; a false result stops the save before the transaction starts.
                    result_bool = await VerificationComptable.VerifierExistenceEcriture(listecr, DataService, DialogService);
                    if (result_bool is false)
                         return;

                    await DataService.BeginTransactionAsync();
                    string sql_commande = "insert into ecriture_comptable (ec_poste,ec_date_ecr,ec_journal,ec_libelle,ec_ref,ec_montant,ec_deb_cred,ec_util,ec_date_util,ec_ag)" +
                        "values (@ec_poste,@ec_date_ecr,@ec_journal,@ec_libelle,@ec_ref,@ec_montant,@ec_deb_cred,@ec_util,@ec_date_util,@ec_ag)";

                    // One entry number from Calculer_num_ecriture_Ec_ag is given to both rows,
                    // tying them together as a single entry.
                    int ec_agi = await EcritureComptable.Calculer_num_ecriture_Ec_ag(DataService, DialogService);
                    // ajouter le numéro de facture pour voir si l'écriture est réglée
                    string libel = m_libelle.Trim();
                    // With an invoice reference, the label is padded with spaces to 22 characters
                    // or cut to its first 21, then " Fa " and the reference are appended. "EDF"
                    // with reference 123 becomes "EDF", 19 spaces, then " Fa 123", 29 characters;
                    // a 30-character label keeps 21 characters, giving 28. Without a reference the
                    // trimmed label is used as is.
                    if (!string.IsNullOrWhiteSpace(m_ref_fac))
                    {
                        int len = 22;
                        if (libel.Length >= len)
                            libel = libel.Substring(0, len-1)+" Fa "+ m_ref_fac.Trim();
                        else
                        {
                            while (libel.Length < len) libel += " ";

                            libel = libel + " Fa " + m_ref_fac.Trim();
                        }
                    }
                        
                    // Each row takes its poste and debit or credit side from the built entry,
                    // while date, journal, label, amount and cheque number come from the page
                    // state; every insert runs inside the open transaction with the shared token.
                    foreach (var ec in listecr)
                    {
                        
                        var result = await DataService.ExecuteAsync(
                            sql_commande,
                            m_cancellationToken.Token,
                            new
                            {
                                ec_poste = ec.Ec_poste,
                                ec_date_ecr = m_Date_reglement,
                                ec_journal = m_banque.Bs_journal,
                                ec_libelle = libel,
                                ec_ref = m_cheq_num,
                                ec_montant = m_montant,
                                ec_deb_cred = ec.Ec_deb_cred,
                                ec_util = UtilisateurService.utilisateur.util_site_id,
                                ec_date_util = DateTime.Now,
                                ec_ag = ec_agi,
                                
                            }, DataService.m_currentTransaction);

                        // A negative result rolls back the whole transaction, so neither row of
                        // the pair is kept.
                        if (result < 0)
                        {
                            DataService.RollbackTransaction();
                            return;
                        }



                        
                    }
                    DataService.CommitTransaction();
                    


                    // In dialog use, or when Fermer_page is set, the save ends with a confirmation
                    // and closes the dialog with a true result.
                    if(Fermer_page || MudDialog is not null)
                    {
                        await MessageService.AfficherMessage("Enregistrement OK", "Le règlement a été enregistré avec succès.");
                        MudDialog.Close(DialogResult.Ok(true));
                        return;
                    }
                    


                    // Outside a dialog the user chooses between entering another payment and
                    // closing the browser window.
                    bool? response = await DialogService.ShowMessageBox("Succès",
                    "Le règlement a été enregistré avec succès.\nVoulez vous saisir d'autres règlements ?",
                    "Oui",
                    cancelText: "Non"
                                );


                    // GetValueOrDefault turns a dismissed box, which returns null, into false, so
                    // dismissing closes the window like answering no.
                    if (response.GetValueOrDefault())
                    {
                        try
                        {
                            // A numeric cheque number is advanced by one, for example "1045"
                            // becomes "1046"; a non-numeric one makes Convert.ToInt32 throw, which
                            // is swallowed and leaves the number as typed.
                            if (m_cheq_num.Trim().Length > 0)
                            {
                                m_cheq_num = (Convert.ToInt32(m_cheq_num) + 1).ToString();
                            }
                        }
                        catch (Exception) { }
                        await Raz();
                        await RecupPlanComptable();
                    }
                    else
                        await JSRuntime.InvokeVoidAsync("window.close");
                }   
                catch (Exception ex)
                {
                    // Any exception during the save rolls the transaction back before the error is
                    // shown.
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Keeps m_Date_reglement in step with the Syncfusion picker, since the save reads the date
        /// from this field.
        /// </summary>
        private async Task DateValueChangeHandler(ChangedEventArgs<DateTime> args)
        {
            try
            {
                m_Date_reglement = args.Value;
                StateHasChanged();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// On focus, passes the field id to the page's selectElement script function.
        /// </summary>
        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("selectElement", id);

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Same as the date handler, for the MudBlazor text fields.
        /// </summary>
        private async void MudTextFocusHandler(Microsoft.AspNetCore.Components.Web.FocusEventArgs args, string id)
        {
            try
            {
                await JSRuntime.InvokeVoidAsync("selectElement", id);

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Enter on the date first opens the account chooser when no account is selected, then
        /// moves focus to the amount, starting the chain amount, label, invoice reference, cheque
        /// number.
        /// </summary>
        public async void DateKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    if (m_tiers is null)
                        await RecupPlanComptable();
                    await m_champ_date.FocusOutAsync();

                    await m_champ_montant.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Enter moves focus to the label; the redraw runs after every key.
        /// </summary>
        private async Task MtKeyDown(KeyboardEventArgs e)
        {
            try
            {

                if (e.Key == "Enter")
                {
                    await m_champ_lib.FocusAsync();
                }
                StateHasChanged();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        
        /// <summary>
        /// Enter moves focus to the invoice reference field.
        /// </summary>
        private async Task LibKeyDown(KeyboardEventArgs e)
        {
            try
            {

                if (e.Key == "Enter")
                {
                    await m_champ_fac.FocusAsync();
                }
                StateHasChanged();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Enter moves focus to the cheque number field.
        /// </summary>
        private async Task RefKeyDown(KeyboardEventArgs e)
        {
            try
            {

                if (e.Key == "Enter")
                {
                    await m_champ_num_cheq.FocusAsync();
                }
                StateHasChanged();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Enter ends the chain and saves; blurring first lets the field commit its pending text to
        /// its bound value before Enregistrer reads the page state.
        /// </summary>
        private async Task NumCheqKeyDown(KeyboardEventArgs e)
        {
            try
            {

                if (e.Key == "Enter")
                {
                    await m_champ_num_cheq.BlurAsync();
                    await Enregistrer();
                }
                StateHasChanged();

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        private async Task MtKeyUp(KeyboardEventArgs e)
        {
        }

        [JSInvokable]
        public void FlecheGauche_clicked()
        {

        }
        [JSInvokable]
        public void FlecheDroite_clicked()
        {

        }

    }
}
