/*
 * Lets a user enter a supplier invoice as general expenses (FG) or fixed assets (IM) and post it
 * as balanced entries. DebuterSaisie validates and locks the header (supplier, type, date,
 * four-digit piece). Lines are typed in a batch-edit grid: Enter moves through the cells via
 * KeyDownHandler and TraiterColonneToucheEntree, OnCellEdit opens the account pickers, and
 * CellSavedHandler copies values into m_lignes and refreshes the totals. Enregistrer revalidates,
 * checks for duplicates, numbers the invoice and writes every row in one transaction, plus asset
 * records for IM. Several methods replace the shared m_cancellationToken, and RazSaisie resets the
 * page for the next invoice.
 */
#pragma warning disable CS0168, CS0219
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using System;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Compta;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Http;
using System.Linq;
using BraleZo.Siteweb.Components.Dialog.Compta.Saisie;
using BraleZo.Siteweb.Components.Dialog.Compta;
using static System.Net.Mime.MediaTypeNames;
using System.Runtime.CompilerServices;
using System.Globalization;
using Syncfusion.Blazor.Grids;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Rendering;

namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie;

/// <summary>
/// Restricted to the listed roles and served at /saisie_fg_immo. The markup is built in
/// BuildRenderTree rather than from a template, so every element, binding and component reference
/// lives in code.
/// </summary>
[Microsoft.AspNetCore.Authorization.Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]  
[Microsoft.AspNetCore.Components.Route("/saisie_fg_immo")]
public class PageSaisieFGImmo : ComponentBase
{
    /// <summary>
    /// Grid that holds m_lignes. The reference capture in BuildRenderTree assigns it, so it is null
    /// until the first render, and every edit-navigation call depends on it.
    /// </summary>
    private SfGrid<LigneFGImmo> m_grid_ecritures { get; set; }
    /// <summary>
    /// Drives the Visible flag of the Code_tva, Duree and Code_Immo columns. It is set when the
    /// type combo selects IM and recomputed from m_type_saisie in RazSaisie.
    /// </summary>
    private bool m_immo = false;
    private LigneFGImmo m_EcrSel = null;

    /// <summary>
    /// Suppliers loaded by ChargerPage and used as the DataSource of the supplier combo, which
    /// shows Pc_intitule and keys on Pc_poste.
    /// </summary>
    private List<PlanComptable> m_liste_fournisseurs;
    /// <summary>
    /// Start of the open accounting exercise, written by RecupDebutExercice. It stays at today's
    /// date when that query returns null or fails.
    /// </summary>
    private DateTime m_Date_Debut_Exercice = DateTime.Today;
    /// <summary>
    /// Entry date bound to the date picker. It becomes ec_date_ecr and the piece date of every
    /// inserted row, the asset acquisition date, and the date passed to invoice numbering and to
    /// the prorata lookup.
    /// </summary>
    private DateTime m_Date_Saisie = DateTime.Today;
    private string m_titre = "Saisie comptable";
    /// <summary>
    /// Supplier chosen in the combo. VerifEntete refuses to start without it. Enregistrer uses its
    /// Pc_poste for the credit row and the duplicate check, and its Num_ligne as the asset
    /// supplier.
    /// </summary>
    private PlanComptable m_fournisseur_sel = null;
    /// <summary>
    /// Supplier label, prefilled from Pc_intitule on selection but editable. It only appears in the
    /// save confirmation and in the invoice dialog.
    /// </summary>
    private string m_libelle_fourn = "";
    /// <summary>
    /// Piece number. The input caps it at four characters, and VerifEntete requires four characters
    /// that parse as an integer, e.g. 0412. Enregistrer appends it to every libellé it writes.
    /// </summary>
    [System.ComponentModel.DataAnnotations.MaxLength(4, ErrorMessage = "Le numéro de pièce doit contenir au maximum 4 caractères.")]
    private string m_num_piece;
    /// <summary>
    /// Lines shown in the grid. Num_ligne is the grid primary key, and AjouterLigne keeps it unique
    /// by taking the current maximum plus one.
    /// </summary>
    private List<LigneFGImmo> m_lignes = new List<LigneFGImmo>();
    /// <summary>
    /// Totals rebuilt from m_lignes by CalculerSoldes. Their sum is the TTC amount credited to the
    /// supplier and compared by the duplicate check.
    /// </summary>
    private decimal m_total_ht = 0;
    private decimal m_total_tva = 0;
    /// <summary>
    /// Invoice number returned by Calculer_num_fac_fg. It is stored as ec_ref on every entry row
    /// and as the asset reference, and is zero outside a save.
    /// </summary>
    private int m_num_fg = 0;
    /// <summary>
    /// The two entry types. The combo binds Code, so m_type_saisie ends up as FG or IM.
    /// </summary>
    private List<TypeSaisieFG> m_liste_type = new List<TypeSaisieFG>()
    {  new TypeSaisieFG(){Libelle="Frais généraux", Code="FG"},
       new TypeSaisieFG(){Libelle="Immobilisation", Code="IM"}
    };    
    /// <summary>
    /// TVA rates loaded by ChargerPage. The Code_tva edit combo uses them, and so does the display
    /// template, which looks up Tva_libelle by Tva_id.
    /// </summary>
    private List<Tva> m_liste_tva = null;

    /// <summary>
    /// When true, lines carry a TVA sector and Enregistrer splits TVA by sector and prorata.
    /// ChargerPage clears it for a loaded company whose type is not station, unless the prorata
    /// option is O.
    /// </summary>
    private bool m_prorata_tva = true;
    /// <summary>
    /// Wording for the three sector codes 1, 2 and 3. VerifLignes accepts these codes and the
    /// Secteur column tooltip repeats them.
    /// </summary>
    private List<Secteur_tva> m_liste_secteurs = new List<Secteur_tva>()
    {  new Secteur_tva(){Libelle="1 - Secteur exonéré de TVA : Vente de carburants, lubrifiants, tabac, batteries, ...", Code=1},
       new Secteur_tva(){Libelle="2 - Secteur supportant la TVA : Boutique, Prestations de services, ...", Code=2},
       new Secteur_tva(){Libelle="3 - Ensemble de l'entreprise : Administration, batiments, personnel, ...", Code=3}
    };    
    private bool m_showCloseIcon = false;
    private bool m_flag_select_cell = false;
    /// <summary>
    /// Shared token source. ChargerPage, RecupDebutExercice, VerifLignes and Enregistrer each store
    /// a fresh one here, and FermerPage cancels and disposes whichever is current.
    /// </summary>
    private CancellationTokenSource m_cancellationToken = null;
    /// <summary>
    /// Type code bound to the type combo, FG or IM. It is null until the user chooses, and
    /// VerifEntete and ComboTypeKeyPressed both stop on that.
    /// </summary>
    private string m_type_saisie = null;
    /// <summary>
    /// Component references filled by AddComponentReferenceCapture during render. DebuterSaisie and
    /// RazSaisie toggle their Enabled flags, and the key handlers move focus between them.
    /// </summary>
    public Syncfusion.Blazor.Calendars.SfDatePicker<DateTime> dt_saisie;
    private Syncfusion.Blazor.DropDowns.SfComboBox<string, TypeSaisieFG> combo_type;
    private Syncfusion.Blazor.DropDowns.SfComboBox<PlanComptable, PlanComptable> combo_fourn;
    private Microsoft.AspNetCore.Components.Forms.InputText text_fourn;
    private Microsoft.AspNetCore.Components.Forms.InputText text_piece;
    private Syncfusion.Blazor.DropDowns.SfDropDownList<int?, Tva> DDLObj;
    /// <summary>
    /// Reference to the Code_tva edit combo, captured again each time that edit template renders.
    /// TraiterColonneToucheEntree opens and focuses it after moving into that cell.
    /// </summary>
    private Syncfusion.Blazor.DropDowns.SfComboBox<int?, Tva> combo_tva;

    /// <summary>
    /// Disables the two header text inputs once DebuterSaisie succeeds. The combos and the date
    /// picker are locked separately through their Enabled flags.
    /// </summary>
    private bool m_disable_entete = false;
    /// <summary>
    /// Set by TraiterColonneToucheEntree while it moves the grid editor itself, and cleared in the
    /// finally block of OnCellEdit. While it is set, CellSelectHandler returns at once instead of
    /// opening a second editor.
    /// </summary>
    private bool m_traiter_colonne_en_cours = false;
    private bool m_isloading = false;
    /// <summary>
    /// Every assignment re-renders the page, so the start and the end of loading in ChargerPage
    /// each trigger a render.
    /// </summary>
    private bool m_isLoading
    {
        get { return m_isloading; }
        set
        {
            m_isloading = value;
            StateHasChanged();
        }
    }
    /// <summary>
    /// Read by Calcul_prorata and reset by RazSaisie for each new invoice.
    /// </summary>
    private bool m_prorata_deja_calc = false;
    /// <summary>
    /// Re-entry guard for CellSavedHandler. A save raised while an earlier one is still copying and
    /// summing is ignored.
    /// </summary>
    private bool m_selection_en_cours = false;

    [Inject]
    private CircuitStateService CircuitStateService { get; set; }
    [Inject]
    private IUpdateService UpdateService { get; set; }
    [Inject]
    private IMessageService MessageService { get; set; }
    [Inject]
    private PDFService PDFService { get; set; }
    [Inject]
    private ODSService ODSService { get; set; }
    [Inject]
    private CSVService CSVService { get; set; }
    [Inject]
    private ExcelService ExcelService { get; set; }
    [Inject]
    private IEmailService EmailService { get; set; }
    [Inject]
    private IFileDownloadService FileDownloadService { get; set; }
    [Inject]
    private IJSRuntime JSRuntime { get; set; }
    [Inject]
    private Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage.ProtectedSessionStorage ProtectedSessionStore { get; set; }
    [Inject]
    private MudBlazor.ISnackbar Snackbar { get; set; }
    [Inject]
    private NavigationManager NavigationManager { get; set; }
    [Inject]
    private IHttpContextAccessor HttpContextAccessor { get; set; }
    [Inject]
    private IDataService DataService { get; set; }
    [Inject]
    private IThemeService ThemeService { get; set; }
    [Inject]
    private AuthService AuthService { get; set; }
    [Inject]
    private UtilisateurService UtilisateurService { get; set; }
    [Inject]
    private ParametresService ParametresService { get; set; }
    [Inject]
    private IUtilService UtilService { get; set; }
    [Inject]
    private MudBlazor.IDialogService DialogService { get; set; }
    [Inject]
    private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }
    [Inject]
    private System.Net.Http.HttpClient HttpClient { get; set; }
    [Inject]
    private BraleZo.Siteweb.Providers.CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
    [Inject]
    private Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider AuthenticationStateProvider { get; set; }
    [Inject]
    private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            await base.OnInitializedAsync();
            // Subscribed here and removed in FermerPage, so navigating away cancels the current
            // query token.
            NavigationManager.LocationChanged += OnLocationChanged;            
            // ChargerPage is async void and is not awaited. Initialization therefore completes,
            // and the first render happens, before the suppliers, TVA rates and exercise start
            // arrive. ChargerPage re-renders when it finishes.
            ChargerPage();   
        }
        catch (Exception ex)
        {
            // Initialization errors are shown in a dialog rather than propagated to the framework.
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Only the first render resizes the grid and sets focus; later renders return at once.
            if (firstRender == false)
                return;
            // The JS helper sizes the grid container, which the grid fills through its Height of
            // 100%.
            await ResizeGrid();
            // Focus goes to the supplier combo after a fixed 500 ms pause following the resize.
            await Task.Delay(500);
            await combo_fourn.FocusAsync();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    /// <summary>
    /// Any navigation away from the page runs FermerPage, which also unsubscribes this handler.
    /// </summary>
    private async void OnLocationChanged(object sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        try
        {
            FermerPage();     
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
        }
    }
    /// <summary>
    /// Runs the same teardown as a navigation. A second FermerPage call only repeats the
    /// unsubscribe, because the first one sets the token field to null.
    /// </summary>
    public async void Dispose()
    {
        try
        {
            FermerPage();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Stops listening for navigation, then cancels the current shared token source if it is not
    /// already cancelled, and disposes it. Setting the field to null makes any later call skip the
    /// token part.
    /// </summary>
    private async void FermerPage()
    {
        try
        {
            NavigationManager.LocationChanged -= OnLocationChanged;
            if (m_cancellationToken != null)
            {
                try
                {
                    // Both cancellation flags are checked before Cancel. If the source is already
                    // disposed, the ObjectDisposedException is swallowed so that Dispose and the
                    // reset still run.
                    if(m_cancellationToken.IsCancellationRequested == false)
                    {
                        if(m_cancellationToken.Token.IsCancellationRequested == false)
                            m_cancellationToken.Cancel();
                    }
                }
                catch(ObjectDisposedException)
                {
                    // On ignore
                }                
                m_cancellationToken.Dispose();
                m_cancellationToken = null;
            }  
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
        }
    }  

    /// <summary>
    /// Loads what the header needs, in order: suppliers (with the timeout token), TVA rates, the
    /// exercise start and the prorata setting, then focuses the supplier combo. m_isLoading
    /// brackets the work, and the finally block re-renders even after an error.
    /// </summary>
    private async void ChargerPage()
    {
        m_isLoading = true;
        try
        {
            m_cancellationToken = new CancellationTokenSource();
            // The timeout in seconds comes from Constantes.m_timeOut_requete; the same pattern
            // recurs wherever a token source is created.
            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(BraleZo.Siteweb.Classe.Divers.Constantes.m_timeOut_requete));
            // Récup fournisseurs            
            m_liste_fournisseurs = await PlanComptable.RecupererFournisseursPlanComptable(true, DataService, DialogService, m_cancellationToken.Token);                        
            m_liste_tva = await Tva.RecupererTva(DataService, DialogService);
            // Récup date mini saisie
            await RecupDebutExercice();
            // The prorata option only matters when a company is loaded and its type is not
            // station. Then anything but O, ignoring case and surrounding spaces, turns prorata
            // off. Station companies, and the case with no company loaded, keep the default true.
            if (BraleZo.Siteweb.Classe.Divers.Societe.Societe_en_cours != null && BraleZo.Siteweb.Classe.Divers.Societe.Societe_en_cours.Soc_type_societe != "station")
            {
                if (BraleZo.Siteweb.Classe.Divers.Parametrage.m_parametrage.Param_option_prorata_tva.ToUpper().Trim() != "O")
                    m_prorata_tva = false;

            }
            // Focus goes back to the supplier combo once the lists are loaded.
            await combo_fourn.FocusAsync();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }   
        finally 
        {
            m_isLoading = false;
            StateHasChanged();
        }
    }
    /// <summary>
    /// Calls the JS function adjustGridContainerHeight and re-renders. Failures are shown in a
    /// dialog rather than thrown to the caller.
    /// </summary>
    private async Task ResizeGrid()
    {
        try
        {
            await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }


    /// <summary>
    /// Reads the start date of each exercise with no closing date and keeps the first one returned,
    /// truncated to its date part. The value goes to m_Date_Debut_Exercice and is also returned.
    /// Today's date is returned when the query yields null or throws.
    /// </summary>
    private async Task<DateTime> RecupDebutExercice()
    {
        DateTime date_ret = DateTime.Today;
        try
        {
            string st = "SELECT ec_debut from exercice_comptable where ec_cloture is null";
            // This replaces the token source that ChargerPage created just before calling this
            // method.
            m_cancellationToken = new CancellationTokenSource();
            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(BraleZo.Siteweb.Classe.Divers.Constantes.m_timeOut_requete));
            var rep = await DataService.QueryAsync<DateTime>(st, m_cancellationToken.Token);
            if (rep != null)
            {
                var list_date = rep.ToList();
                date_ret = list_date.FirstOrDefault().Date;
                m_Date_Debut_Exercice = date_ret;
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }   
        finally 
        {
            StateHasChanged();
        }
        return date_ret;

    }

    private async Task AjouterLigne()
    {
        try
        {
            // Récupération num ligne
            int num_ligne = 1;
            if (m_lignes == null)
                m_lignes = new List<LigneFGImmo>();
            if (m_lignes.Count > 0)
                num_ligne = m_lignes.Select(x => x.Num_ligne).Max() + 1;

            // Totals are refreshed before validation so the header figures match the lines being
            // checked.
            await CalculerSoldes();
            
            // VerifLignes(false) runs every line check but skips the prorata step. Any error is
            // shown and no line is added. A new line starts with a coefficient of 100 and sector
            // 3.
            if (await VerifLignes(false) == true)
            {
                // Création d'une ligne
                LigneFGImmo ligne = new LigneFGImmo()
                {
                    Num_ligne = num_ligne,  
                    Coeff_assujetissement = 100,
                    Secteur_tva =3,
                };


                // Ajoutez la nouvelle LigneFGImmo à la liste
                m_lignes.Add(ligne);

                // Forcez le rafraîchissement du composant
                StateHasChanged();
                // Refresh makes the grid take in the appended item before EditCellAsync targets it
                // at index Count-1, the last row.
                await m_grid_ecritures.Refresh();
                await m_grid_ecritures.EditCellAsync(m_lignes.Count() - 1, "Libelle");
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    /// <summary>
    /// Called from the OK button or from Enter in the piece field. When the header passes
    /// VerifEntete(false), it locks supplier, type and date and adds the first line. Nothing is
    /// locked if validation fails.
    /// </summary>
    private async Task DebuterSaisie()
    {
        try
        {
            if (await VerifEntete(false))
            {
                m_disable_entete = true;
                combo_type.Enabled = false;
                combo_fourn.Enabled = false;
                dt_saisie.Enabled = false;
                // The date picker loses focus before the first grid cell is opened.
                await dt_saisie.FocusOutAsync();
                // Création d'une ligne
                await AjouterLigne();
            }                
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString(), false, true, false);
        }
        finally
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Checks the header in order (date, piece number, supplier, type) and stops at the first
    /// failure, with a message and focus on the faulty control. With avantEnregistrement true, as
    /// called from Enregistrer, it also recomputes the totals and runs Calcul_prorata. Returns
    /// false on any failure or exception.
    /// </summary>
    private async Task<bool> VerifEntete(bool avantEnregistrement)
    {
        string st_err = "";
        try
        {
            bool _err = false;
            // vérif date saisie
            if(await VerificationComptable.VerifierDate(m_Date_Saisie,DataService,DialogService) == false)
                return false;

            // Vérif num pièce saisie
            if(m_num_piece == null || m_num_piece.Trim().Length < 4)
            {
                // Fewer than four characters after trimming fails here, e.g. 12, or 123 with
                // surrounding spaces.
                await MessageService.AfficherMessage("Erreur numéro de piece", "Vous devez saisir un numéro de pièce de 4 chiffres !");
                await text_piece.Element.Value.FocusAsync();
                return false;
            }
            int res = 0;
            // Four characters that do not parse as an integer, such as A123, fail here. 0412
            // passes and is kept as typed, leading zero included.
            if (int.TryParse(m_num_piece, out res) == false)
            {
                await MessageService.AfficherMessage("Erreur numéro de piece", "Vous devez saisir un numéro de pièce de 4 chiffres !");
                await text_piece.Element.Value.FocusAsync();
                return false;
            }
            // Supplier comes from OnComboBox_Fourn_ValueSelect or from the combo binding; without
            // it focus returns to the combo.
            if (m_fournisseur_sel == null)
            {
                await MessageService.AfficherMessage("Erreur fournisseur", "Vous devez sélectionner un fournisseur !");
                
                await combo_fourn.FocusAsync();
                return false;
            }
            // Type must be picked in the combo; the message sends focus there.
            if (m_type_saisie == null)
            {
                await MessageService.AfficherMessage("Erreur choix type saisie", "Vous devez selectionner Frai sgénéraux ou Immobilisations !");

                await combo_type.FocusAsync();
                return false;
            }
            // Only the pre-save call recomputes totals and asks Calcul_prorata, and a false result
            // blocks the save.
            if(avantEnregistrement)
            {
                // Calcul des soldes
                await CalculerSoldes();
                // On calcul le prorata de tva
                if (await Calcul_prorata()==false)
                {
                    await MessageService.AfficherMessage("Probleme dans le calcul du prorata de tva", "Probleme dans le calcul du prorata de tva");
                    return false;
                }
            }
            if(_err == true)
            {
                await MessageService.AfficherMessage("ERREURS DETECTEES", st_err);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", st_err + "\n" + ex.ToString(), false, true, false);
            return false;
        }
    }

    /// <summary>
    /// Sums HT and TVA over m_lignes. Sum over nullable decimals skips nulls and returns 0 when
    /// there are no values, so .Value is always present: HT of 100, null and 50 gives 150, and an
    /// empty list gives 0. It re-renders in every case so the total labels update.
    /// </summary>
    private async Task CalculerSoldes()
    {
        try
        {
            m_total_ht = m_lignes.Select(x=>x.Montant_ht).Sum().Value;
            m_total_tva = m_lignes.Select(x => x.Montant_tva).Sum().Value;

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
        finally
        {
            StateHasChanged();
        }

    }
    /// <summary>
    /// Returns true unless an exception is raised. VerifEntete and VerifLignes treat false as a
    /// blocking error and show a message.
    /// </summary>
    private async Task<bool> Calcul_prorata()
    {
        try
        {
            if (m_prorata_deja_calc == false && m_type_saisie!="M")
            {
                if (BraleZo.Siteweb.Classe.Divers.Parametrage.m_parametrage.Param_option_prorata_tva == "O" || BraleZo.Siteweb.Classe.Divers.Societe.Societe_en_cours.Soc_type_societe== "station")
                {
                    foreach (LigneFGImmo ligne in m_lignes)
                    {
                    }


                }
            }

            
               
            return true;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString(), false, true, false);
            return false;
        }
       
    }


    /// <summary>
    /// Validates every line and gathers all errors into one message instead of stopping at the
    /// first. It re-checks the entry date, then reloads the static chart of accounts to look each
    /// Poste up. Rules: an 8-digit account present in the chart, a libellé of at least
    /// Longueur_min_libelle characters, a non-zero HT, a non-null TVA, and a sector from 1 to 3
    /// when prorata applies. IM lines also need a TVA code, a duration and a code immo of three or
    /// more characters.
    /// </summary>
    private async Task<bool> VerifLignes(bool avantEnregistrement)
    {
        string st_err = "";
        try
        {

            bool _err = false;
            // Vérif date saisie
            if (await VerificationComptable.VerifierDate(m_Date_Saisie, DataService, DialogService) == false)
                return false;

            m_cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(BraleZo.Siteweb.Classe.Divers.Constantes.m_timeOut_requete));
            // Fills PlanComptable.liste_plan_comptable_static, which the account lookup below
            // reads.
            await PlanComptable.RecupererPlanComptableStatic(false, DataService, DialogService, m_cancellationToken.Token);



            foreach (LigneFGImmo item in m_lignes)
            {
                if (item.Num_ligne > 1 && item.Num_ligne == m_lignes.Select(x => x.Num_ligne).Max() && 
                    item.Poste == null && item.Montant_ht == null)
                    continue;

                // Length counts the digits of the number, so 60610000 passes and 6061000 fails. A
                // null Poste prints as an empty string in the message, because a null int? formats
                // as empty.
                if (item.Poste == null || item.Poste.ToString().Trim().Length != 8)
                {
                    st_err = st_err + "\nErreur numero de compte: longueur doit etre égale à 8 ! Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                    _err = true;
                }
                else
                {
                    // Existence is checked by an exact match on Pc_poste in the static list loaded
                    // above.
                    PlanComptable? pc = PlanComptable.liste_plan_comptable_static.Where(x => x.Pc_poste == item.Poste).FirstOrDefault();

                    if (pc == null)
                    {
                        st_err = st_err + "\nErreur numero de compte inexistant au plan comptable :  Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                        _err = true;
                    }
                }


                // An empty libellé and a too-short libellé give different messages. The length
                // test uses the trimmed text.
                if (string.IsNullOrEmpty(item.Libelle))
                {
                    st_err = st_err + "\nLibellé vide :  Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                    _err = true;
                }
                else if (item.Libelle.Trim().Length < LigneFGImmo.Longueur_min_libelle)
                {
                    st_err = st_err + "\nLibellé trop court :  Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                    _err = true;
                }
                // Only a null HT or an HT of exactly zero is rejected here.
                if (item.Montant_ht == null || item.Montant_ht == 0)
                {
                    st_err = st_err + "\nMontant ht nul :  Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                    _err = true;
                }

                
                // TVA may be zero but not null; Enregistrer writes no TVA row for a zero amount.
                if (item.Montant_tva == null)
                {
                    st_err = st_err + "\nMontant tva nul :  Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                    _err = true;
                }
                // A null sector fails this first test. Comparisons with null are false in C#, so
                // it does not also fail the range test below. A sector of 4 fails only the range
                // test.
                if(m_prorata_tva == true && item.Secteur_tva == null)
                {
                    st_err = st_err + "\nSecteur tva doit être 1 , 2 ou 3 :  Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                    _err = true;
                }
                if (m_prorata_tva == true && (item.Secteur_tva < 1 || item.Secteur_tva > 3))
                {
                    st_err = st_err + "\nSecteur tva doit être 1 , 2 ou 3 :  Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                    _err = true;
                }
                // IM lines need a TVA code that is present and not negative; FG lines need none.
                if (m_type_saisie == "IM" && (item.Code_tva is null || item.Code_tva < 0))
                {
                    st_err = st_err + "\nCode tva non renseigné :  Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                    _err = true;
                }
                if(m_type_saisie == "IM")
                {
                    // A duration of 0 is accepted, and the message tells the user it means no
                    // depreciation. Only null is rejected.
                    if(item.Duree == null)
                    {
                        st_err = st_err + "\nDurée immobilisation null , non renseignée :  mettre 0 si pas d'amortissement  Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                        _err = true;

                    }
                    // Only a minimum of three trimmed characters is enforced here. CodeImmo is
                    // what proposes a distinct code when the libellé is entered.
                    if(item.Code_Immo == null || item.Code_Immo.Trim().Length< 3)
                    {
                        st_err = st_err + "\nVous devez entrer un code immo unique d'au moins 3 caractères  Compte: " + item.Poste.ToString().Trim() + " ligne: " + item.Num_ligne.ToString();
                        _err = true;

                    }                    
                }

            }

            // Pre-save only: totals and prorata are computed after the line checks. A prorata
            // failure returns before the collected line errors are shown.
            if (avantEnregistrement)
            {
                // Calcul des soldes
                await CalculerSoldes();
                // On calcul le prorata de tva
                if (await Calcul_prorata() == false)
                {
                    await MessageService.AfficherMessage("Probleme dans le calcul du prorata de tva", "Probleme dans le calcul du prorata de tva");
                    return false;
                }
            }
            // All collected messages are shown together, one per line.
            if (_err == true)
            {
                await MessageService.AfficherMessage("ERREURS DETECTEES", st_err);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", st_err + "\n" + ex.ToString(), false, true, false);
            return false;
        }
    }

    /// <summary>
    /// Saves the invoice. It requires a signed-in user, at least one line and a yes answer, then
    /// reruns VerifEntete(true) and VerifLignes(true), warns on a likely duplicate, and gets the
    /// invoice number, entry number and prorata before opening a transaction. The supplier is
    /// credited the TTC total and each line is debited. The TVA rows depend on type and sector, and
    /// IM lines also get an immobilisation record. Any exception rolls back an open transaction.
    /// </summary>
    private async Task<bool> Enregistrer()
    {
        try
        {
            // Without a signed-in user there is no value for ec_util, so the save stops with a
            // snackbar.
            if (UtilisateurService.utilisateur == null)
            {
                Snackbar.Add("Aucun utilisateur n'a été trouvé. Merci de vous connecter.", MudBlazor.Severity.Error);
                Snackbar.Configuration.PositionClass = MudBlazor.Defaults.Classes.Position.TopCenter;
                return false;
            }

            // Vérif lignes OK
            if (m_lignes == null || m_lignes.Count <= 0)
            {
                Snackbar.Add("Aucune ligne n'est à enregistrer", MudBlazor.Severity.Warning);
                Snackbar.Configuration.PositionClass = MudBlazor.Defaults.Classes.Position.TopCenter;
                return false;
            }
            // The confirmation shows the date, the supplier label and the TTC formatted for fr-FR;
            // 100 HT plus 20 TVA reads 120,00 €.
            string st = "Etes-vous sur de vouloir enregistrer ces écritures au " + m_Date_Saisie.ToShortDateString() + "\npour le fournisseur : " + m_libelle_fourn + " pour un montant total de " + ((decimal)(m_total_ht + m_total_tva)).ToString("C2", new CultureInfo("fr-FR")) + " ?";
            var retour_enreg = await MessageService.PoserQuestionOuiNon("ENREGISTREMENT", st, "Oui", "Non");
            // The dialog result is cast to bool. Answering Non cancels before any check or
            // database write.
            if ((bool)retour_enreg == false)
            {
                Snackbar.Add("Vous avez annulé l'enregistrement.", MudBlazor.Severity.Warning);
                Snackbar.Configuration.PositionClass = MudBlazor.Defaults.Classes.Position.TopCenter;
                return false;
            }
            // On refait les vérifications
            // Vérif entete
            bool ok = await VerifEntete(true);
            if (ok == false)
            {
                return false;
            }
            bool ok2 = await VerifLignes(true);
            if (ok2 == false)
            {
                return false;
            }
            // ec_date_piece takes @ec_date_ecr, so every row's piece date equals the entry date.
            // The same statement and one parameter dictionary serve every row, and each row
            // overwrites only the keys it needs.
            string st_gene = "insert into ecriture_comptable  (ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle, ec_ref,ec_montant,ec_deb_cred,ec_lettrage,ec_date_let,ec_util, ec_date_util,ec_exo_cpt,ec_ag,ec_lt,ec_date_valid,ec_num_ecr,ec_date_piece ) values (@ec_poste,@ec_date_ecr,@ec_journal,@ec_code_ana,@ec_libelle, @ec_ref,@ec_montant,@ec_deb_cred,@ec_lettrage,@ec_date_let,@ec_util, @ec_date_util,@ec_exo_cpt,@ec_ag,@ec_lt,@ec_date_valid,@ec_num_ecr,@ec_date_ecr )";
            // Asset insert. immo_amorti and immo_dern_dot start at 0. The libellé, date, analytic
            // code and reference come from the ec_ keys, and the depreciation type comes from the
            // dictionary below, where it is L.
            string st_immo = @"insert into immobilisation  (immo_code,immo_libelle_immo,immo_famille,immo_date_acquis,  immo_valeur_achat_ttc,immo_valeur_a_amortir,immo_valeur_fiscale,  immo_type_amort,immo_duree,immo_amorti,immo_dern_dot,immo_imputation,  immo_taux_tva,immo_fournisseur,immo_code_ana,immo_reference)  Values (@immo_code,@ec_libelle,@immo_famille,@ec_date_ecr,  @immo_valeur_achat_ttc,@immo_valeur_a_amortir,@immo_valeur_fiscale,  @immo_type_amort,@immo_duree,0,0,@immo_imputation,  @immo_taux_tva,@immo_fournisseur,@ec_code_ana,@ec_ref) ";

            // Préparation paramètres insertion ecriture
            string journal = "FG";
            // Fixed values for the whole invoice are journal FG, entry date, user and timestamp.
            // ec_ag and ec_ref are filled once numbering succeeds, so all rows of one invoice
            // share them.
            Dictionary<string, object> params_ecr = new Dictionary<string, object>()
            {
                {"ec_journal" , journal },
                {"ec_date_ecr" , m_Date_Saisie },
                {"ec_ag", null },
                {"ec_poste", null },
                {"ec_code_ana", null },
                {"ec_libelle" , null },
                {"ec_ref", null },
                {"ec_montant", null },
                {"ec_deb_cred", null},
                {"ec_lettrage", null },
                {"ec_date_let", null },                
                {"ec_util", UtilisateurService.utilisateur.util_site_id },
                {"ec_date_util", DateTime.Now },
                {"ec_exo_cpt", null },
                {"ec_lt" , null },
                {"ec_date_valid", null },
                {"ec_num_ecr", null },
                {"pc_intitule", null },                
                {"ec_client", null },
                {"ec_id", null }
                
            };
            // Préparation paramètres insertion immo
            Dictionary<string, object> params_immo = new Dictionary<string, object>()
            {
                {"immo_code" , null },
                {"immo_famille", null },
                {"immo_valeur_achat_ttc", null },
                {"immo_valeur_a_amortir" , null },
                {"immo_valeur_fiscale" , null},
                {"immo_type_amort", "L" },
                {"immo_duree" , null },
                {"immo_imputation" , null},
                {"immo_taux_tva", null },
                {"immo_fournisseur", null },
                {"ec_code_ana", null },
                {"ec_ref", null },
                {"ec_date_ecr", m_Date_Saisie},
                {"ec_libelle", null }
            };
            //Pas d'ec_qte
            // Vérif doublon
            string st2 = "select * from ecriture_comptable where ec_poste=@ec_poste and ec_montant=@ec_montant and ec_deb_cred='C' and  ec_date_ecr=@ec_date_ecr and ec_journal='FG' ";
            // Duplicate test: an earlier FG credit on the same supplier account, on the same date,
            // for the same TTC amount. A second 120,00 invoice for that supplier on that date
            // triggers the warning even with a different piece number.
            decimal m_ttc = m_total_ht + m_total_tva;
            var params2 = new Dictionary<string, object>()
            {
                {"ec_poste" , m_fournisseur_sel.Pc_poste },
                {"ec_date_ecr" , m_Date_Saisie },
                {"ec_montant" , m_ttc }
            };
            var test_doublon = await DataService.QueryDataTableAsync(st2, params2);
            if (test_doublon != null && test_doublon.Rows.Count > 0)
            {
                // The yes button reads ATTENTION DOUBLON ? and the no button reads Non. Only yes
                // continues, and the question quotes the libellé and reference of the first
                // matching row.
                bool doublon_conf = await MessageService.PoserQuestionOuiNon("Risque doublon  détecté", "Attention une facture du même montant et même date a déjà été saisie pour ce fournisseur, libelle :  " + test_doublon.Rows[0]["ec_libelle"].ToString() + " ref : " + test_doublon.Rows[0]["ec_ref"].ToString() + ". Voulez vous quand même enregistrer celle ci ?", "ATTENTION DOUBLON ?", "Non");
                if (doublon_conf == false)
                {
                    await MessageService.AfficherMessage("", "Enregistrement annulé...");
                    return false;
                }
            }

            // Calcul num facture

            m_num_fg = await EcritureComptable.Calculer_num_fac_fg(m_Date_Saisie, DataService, DialogService);
            // A number of zero or less stops the save. Nothing has been written to the database at
            // this point.
            if (m_num_fg <= 0)
            {
                await MessageService.AfficherMessage("", "Probleme calcul numéro facture FG . Enregistrement annulé...");
                return false;
            }
            // The invoice number becomes the reference of every row written below.
            params_ecr["ec_ref"] = m_num_fg.ToString();

            // Calcul num écriture
            int num = await EcritureComptable.Calculer_num_ecriture_Ec_ag(DataService, DialogService);
            // The entry number from Calculer_num_ecriture_Ec_ag is shared by every row of this
            // invoice through the reused dictionary.
            params_ecr["ec_ag"] = num;

            // Récupération prorata
            decimal prorata = 100;
            // Prorata stays at 100 when prorata is off. Otherwise it is the integer percentage for
            // the entry date: 80 means 80 % of sector-3 TVA is recoverable.
            if (m_prorata_tva == true)
            {
                int tmp = await EcritureComptable.Calcul_prorata(m_Date_Saisie, DataService, DialogService);
                prorata = tmp;
            }

            // Numbering, the duplicate test and the prorata lookup all run before
            // BeginTransactionAsync.
            m_cancellationToken = new CancellationTokenSource();
            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(BraleZo.Siteweb.Classe.Divers.Constantes.m_timeOut_requete));
            // On démarre la transaction
            await DataService.BeginTransactionAsync();
            // Ligne fournisseur
            params_ecr["ec_poste"] = m_fournisseur_sel.Pc_poste;
            // Supplier credit row for the TTC total, which the debits below match. Example with
            // one line of HT 100, TVA 20, sector 3 and prorata 80: credit supplier 120; debit line
            // account 100; debit TVA account 20; credit TVA account 4; debit line account 4. That
            // makes 124 on each side.
            params_ecr["ec_montant"] = m_total_ht + m_total_tva;
            // The supplier row's libellé is the first line's libellé cut to 25 characters, then a
            // space and the piece number, so at most 30 characters. Réparation toiture atelier
            // nord with piece 0412 becomes Réparation toiture atelie 0412.
            string lib_fac = m_lignes.First().Libelle.Trim();
            if(m_num_piece.Trim().Length >0)
            {
                if (lib_fac.Length > 25)
                    lib_fac = lib_fac.Substring(0, 25);
                lib_fac = lib_fac + " " + m_num_piece;
            }
            params_ecr["ec_libelle"] = lib_fac;
            // C marks the supplier row as a credit; the line rows below use D.
            params_ecr["ec_deb_cred"] = "C";
            m_cancellationToken = new CancellationTokenSource();
            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(BraleZo.Siteweb.Classe.Divers.Constantes.m_timeOut_requete));
            // Every insert passes DataService.m_currentTransaction, so all rows of the invoice
            // commit or roll back together.
            await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);

            foreach (LigneFGImmo la_ligne in m_lignes)
            {
                // Ligne H.T.
                if (la_ligne.Poste != null && la_ligne.Poste > 0 && la_ligne.Libelle.Trim().Length > 0)
                {
                    params_ecr["ec_poste"] = la_ligne.Poste;
                    // The line libellé plus the piece number, cut to 30 characters. CustomizeCell
                    // flags grid libellés longer than 30 characters, the same limit.
                    string lib = la_ligne.Libelle + " " + m_num_piece;
                    if (lib.Length > 30)
                        lib = lib.Substring(0, 30);
                    params_ecr["ec_libelle"] = lib;
                    params_ecr["ec_montant"] = la_ligne.Montant_ht;
                    params_ecr["ec_deb_cred"] = "D";
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(BraleZo.Siteweb.Classe.Divers.Constantes.m_timeOut_requete));
                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);
                    // Ligne TVA
                    decimal amort_ht = (decimal)la_ligne.Montant_ht;
                    // No TVA row at all is written when TVA is zero; an IM line then depreciates
                    // its HT only.
                    if (la_ligne.Montant_tva != 0)
                    {
                        string libelle_tva = "TVA " + la_ligne.Libelle + " " + m_num_piece;
                        if (libelle_tva.Length > 30)
                            libelle_tva = libelle_tva.Substring(0, 30);
                        // IM and FG use different TVA accounts but the same sector logic. With
                        // prorata off, or in sector 2, the whole TVA is debited to the TVA
                        // account. Sector 1 debits it to the line's own account. Sector 3 debits
                        // it in full, then moves the non-recoverable part back onto the line's
                        // account.
                        if (m_type_saisie == "IM")
                        {
                            if (m_prorata_tva == false)
                            {
                                params_ecr["ec_poste"] = 44562000;
                                params_ecr["ec_libelle"] = libelle_tva;
                                params_ecr["ec_montant"] = la_ligne.Montant_tva;
                                params_ecr["ec_deb_cred"] = "D";
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);
                            }
                            else if (la_ligne.Secteur_tva == 2)
                            {
                                params_ecr["ec_poste"] = 44562000;
                                params_ecr["ec_libelle"] = libelle_tva;
                                params_ecr["ec_montant"] = la_ligne.Montant_tva;
                                params_ecr["ec_deb_cred"] = "D";
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);
                            }
                            else if (la_ligne.Secteur_tva == 1)
                            {
                                // Sector 1: the TVA is charged to the line's own account under a
                                // TVA NON RECUP label, and the asset value becomes HT plus TVA,
                                // e.g. 100 + 20 = 120.
                                params_ecr["ec_poste"] = la_ligne.Poste;
                                params_ecr["ec_libelle"] = libelle_tva;
                                amort_ht = (decimal)la_ligne.Montant_ht + (decimal)la_ligne.Montant_tva;
                                libelle_tva = "TVA NON RECUP " + la_ligne.Libelle + " " + m_num_piece;
                                if (libelle_tva.Length > 30)
                                    libelle_tva = libelle_tva.Substring(0, 30);
                                params_ecr["ec_poste"] = la_ligne.Poste;
                                params_ecr["ec_libelle"] = libelle_tva;
                                params_ecr["ec_montant"] = (decimal)la_ligne.Montant_tva;
                                params_ecr["ec_deb_cred"] = "D";
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);
                            }
                            else // Secteur 3
                            {
                                // The else branch takes sector 3 and any sector value other than 1
                                // and 2. The full TVA is debited first; the non-recoverable part
                                // is then credited back to the same TVA account and debited to the
                                // line's account.
                                params_ecr["ec_poste"] = 44562100;
                                params_ecr["ec_libelle"] = libelle_tva;
                                params_ecr["ec_montant"] = la_ligne.Montant_tva;
                                params_ecr["ec_deb_cred"] = "D";
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);
                                libelle_tva = "TVA NON RECUP " + la_ligne.Libelle + " " + m_num_piece;
                                if (libelle_tva.Length > 30)
                                    libelle_tva = libelle_tva.Substring(0, 30);

                                decimal tmp2 = prorata / 100;
                                // The recoverable part is TVA × prorata / 100, rounded to cents
                                // with halves away from zero. TVA 10,05 at 33 % gives 3,3165,
                                // rounded to 3,32, leaving 6,73 non-recoverable. The remainder
                                // comes from subtraction, so the two parts always add back to the
                                // TVA.
                                decimal part_tva_recup = Math.Round(tmp2 * (decimal)la_ligne.Montant_tva, 2, MidpointRounding.AwayFromZero);
                                decimal part_tva_non_recup = (decimal)la_ligne.Montant_tva - part_tva_recup;
                                // The non-recoverable part is added to the asset value: 100 + 6,73
                                // = 106,73 to depreciate.
                                amort_ht = (decimal)la_ligne.Montant_ht + part_tva_non_recup;
                                // When the non-recoverable part is zero, the label stays the plain
                                // TVA label and the two following rows carry 0.
                                if (part_tva_non_recup != 0)
                                    params_ecr["ec_libelle"] = libelle_tva;

                                params_ecr["ec_montant"] = part_tva_non_recup;
                                // ec_poste still holds the sector-3 TVA account here, so this
                                // credit reduces that account.
                                params_ecr["ec_deb_cred"] = "C";
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);


                                // The same amount and label are debited to the line's account,
                                // keeping debits equal to credits.
                                params_ecr["ec_deb_cred"] = "D";
                                params_ecr["ec_poste"] = la_ligne.Poste;
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);

                            }
                        }
                        else
                        {
                            // FG branch: same structure with its own TVA accounts. amort_ht is not
                            // adjusted here because no immobilisation is written for FG.
                            if (m_prorata_tva == false)
                            {
                                params_ecr["ec_poste"] = 44566000;
                                params_ecr["ec_libelle"] = libelle_tva;
                                params_ecr["ec_montant"] = la_ligne.Montant_tva;
                                params_ecr["ec_deb_cred"] = "D";
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);
                            }
                            else if (la_ligne.Secteur_tva == 2)
                            {
                                params_ecr["ec_poste"] = 44566000;
                                params_ecr["ec_libelle"] = libelle_tva;
                                params_ecr["ec_montant"] = la_ligne.Montant_tva;
                                params_ecr["ec_deb_cred"] = "D";
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);
                            }
                            else if (la_ligne.Secteur_tva == 1)
                            {
                                params_ecr["ec_poste"] = la_ligne.Poste;
                                libelle_tva = "TVA NON RECUP " + la_ligne.Libelle + " " + m_num_piece;
                                if (libelle_tva.Length > 30)
                                    libelle_tva = libelle_tva.Substring(0, 30);
                                params_ecr["ec_poste"] = la_ligne.Poste;
                                params_ecr["ec_libelle"] = libelle_tva;
                                params_ecr["ec_montant"] = la_ligne.Montant_tva;
                                params_ecr["ec_deb_cred"] = "D";
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);
                            }
                            else // Secteur 3
                            {
                                params_ecr["ec_poste"] = 44566200;
                                params_ecr["ec_libelle"] = libelle_tva;
                                params_ecr["ec_montant"] = la_ligne.Montant_tva;
                                params_ecr["ec_deb_cred"] = "D";
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);
                                // The FG sector-3 label also shows the non-recoverable percentage.
                                // Prorata 80 gives TVA NON RECUP 20% followed by the libellé and
                                // the piece number, cut to 30 characters.
                                libelle_tva = "TVA NON RECUP " + (100 - prorata) + "% " + la_ligne.Libelle + " " + m_num_piece;
                                if (libelle_tva.Length > 30)
                                    libelle_tva = libelle_tva.Substring(0, 30);

                                decimal tmp2 = prorata / 100;
                                decimal part_tva_recup = Math.Round(tmp2 * (decimal)la_ligne.Montant_tva, 2, MidpointRounding.AwayFromZero);
                                decimal part_tva_non_recup = (decimal)la_ligne.Montant_tva - part_tva_recup;
                                if (part_tva_non_recup != 0)
                                    params_ecr["ec_libelle"] = libelle_tva;

                                params_ecr["ec_montant"] = part_tva_non_recup;
                                params_ecr["ec_deb_cred"] = "C";
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);


                                params_ecr["ec_deb_cred"] = "D";
                                params_ecr["ec_poste"] = la_ligne.Poste;
                                await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_ecr, DataService.m_currentTransaction);
                            }
                        }
                    }

                    // IM lines also create one immobilisation record in the same transaction.
                    if (m_type_saisie == "IM")
                    {
                        // Enregistrement immo
                        string lib_amort = la_ligne.Libelle;
                        // The asset libellé is the line's libellé alone, cut to 30 characters,
                        // without the piece number.
                        if (lib_amort.Length > 30)
                            lib_amort = lib_amort.Substring(0, 30);

                        params_immo["ec_ref"] = m_num_fg.ToString();
                        params_immo["ec_date_ecr"] = m_Date_Saisie;
                        params_immo["ec_libelle"] = lib_amort;
                        params_immo["immo_code"] = la_ligne.Code_Immo;
                        params_immo["immo_famille"] = null;
                        // The purchase value is HT plus TVA whatever the sector. The depreciable
                        // and fiscal values both take amort_ht: 100 and 20 in sector 1 give 120
                        // for all three.
                        params_immo["immo_valeur_achat_ttc"] = la_ligne.Montant_ht + la_ligne.Montant_tva;
                        params_immo["immo_valeur_a_amortir"] = amort_ht;
                        params_immo["immo_valeur_fiscale"] = amort_ht;
                        params_immo["immo_duree"] = la_ligne.Duree;
                        params_immo["immo_imputation"] = la_ligne.Poste;
                        params_immo["immo_taux_tva"] = la_ligne.Code_tva;
                        // The supplier link takes the supplier's Num_ligne when it is positive,
                        // and null otherwise.
                        if(m_fournisseur_sel.Num_ligne > 0)
                            params_immo["immo_fournisseur"] = m_fournisseur_sel.Num_ligne;
                        else
                            params_immo["immo_fournisseur"] = null;

                        await DataService.ExecuteAsync(st_immo, m_cancellationToken.Token, params_immo, DataService.m_currentTransaction);
                    }
                                      



                }
            }
            // The commit happens only after every row of the invoice has been inserted. An
            // exception before this point jumps to the rollback below.
            DataService.CommitTransaction();
            await MessageService.AfficherMessage("", "Enregistrement effectué avec succès");

            // The confirmation dialog receives the number, type FG, supplier label and account,
            // TTC, piece number and date. Awaiting its return value holds the next question until
            // the dialog closes.
            var reference = await DialogService.ShowAsync<DialogConfFacture>("Enregistrement facture", new MudBlazor.DialogParameters { { "m_num_fac", m_num_fg }, { "m_type_fac", "FG" }, { "m_libelle", m_libelle_fourn }, { "m_poste_tiers", m_fournisseur_sel.Pc_poste }, { "m_montant", (decimal)(m_total_ht + m_total_tva) }, { "m_ref_fac", m_num_piece }, { "m_date_fac", m_Date_Saisie } }, new MudBlazor.DialogOptions { BackdropClick = false, CloseButton = false, MaxWidth = MudBlazor.MaxWidth.Large });
             string exit_ok = await reference.GetReturnValueAsync<string>();
            // The form is cleared whatever the answer; answering No also asks the browser to close
            // the window.
            bool ok_rep = await MessageService.PoserQuestionOuiNon("Continuer saisie ?", "Voulez vous saisir d'autres écritures ?", "Oui", "Non");
            await RazSaisie();
            if (ok_rep == false)
            {
                await JSRuntime.InvokeVoidAsync("window.close");
            }

            return true;

        }
        catch (Exception ex)
        {
            // Rolls back only when a transaction is open. Failures before BeginTransactionAsync
            // just show the error.
            if(DataService.m_currentTransaction != null)
            {
                DataService.RollbackTransaction();
            }
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            return false;
        }
    }


    /// <summary>
    /// Clears the lines, supplier, piece number, invoice number and totals, and unlocks the header.
    /// Type and date are kept, so m_immo is recomputed from the kept type and the next invoice
    /// starts with the same column layout.
    /// </summary>
    private async Task RazSaisie()
    {
        try
        {
            m_prorata_deja_calc = false;
            m_lignes.Clear();
            m_fournisseur_sel = null;
            m_immo = m_type_saisie == "IM";



            m_num_fg = 0;
            m_num_piece = "";
            m_total_ht = 0;
            m_total_tva = 0;
            m_libelle_fourn = "";
            m_num_piece = "";
            m_num_fg = 0;
            m_disable_entete = false;
            combo_type.Enabled = true;
            combo_fourn.Enabled = true;
            dt_saisie.Enabled = true;
            // The grid refresh takes in the emptied list before focus returns to the supplier
            // combo.
            m_grid_ecritures.Refresh();
            await combo_fourn.FocusAsync();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Copies the editable fields of the saved grid row into the list item with the same Num_ligne.
    /// Num_ligne is the match key and is not copied itself. First() requires that number to exist
    /// in m_lignes.
    /// </summary>
    private async Task AssignerDataElementListe(LigneFGImmo data)
    {
        try
        {
            LigneFGImmo item = m_lignes.Where(x => x.Num_ligne == data.Num_ligne).First();
            item.Poste = data.Poste;
            item.Intitule = data.Intitule;
            item.Libelle = data.Libelle;
            item.Code_Immo = data.Code_Immo;
            item.Code_tva = data.Code_tva;
            item.Montant_ht = data.Montant_ht;
            item.Montant_tva = data.Montant_tva;
            item.Secteur_tva = data.Secteur_tva;
            item.Duree = data.Duree;
            item.Coeff_assujetissement = data.Coeff_assujetissement;

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }

    }
    /// <summary>
    /// Enter-key navigation inside a grid row. Each branch opens the next cell in a fixed order:
    /// Libelle, Poste, Coeff_assujetissement, Secteur_tva when prorata applies, Code_tva for IM,
    /// Montant_ht, Montant_tva, then Duree and Code_Immo for IM. The last cell of a row ends
    /// editing and calls AjouterLigne for the next line.
    /// </summary>
    private async Task TraiterColonneToucheEntree(LigneFGImmo ecr, int rowIndex, string nom_colonne_actuelle)
    {
        try
        {
            // Set before the cell moves made here so that CellSelectHandler leaves them alone;
            // OnCellEdit clears it.
            m_traiter_colonne_en_cours = true;
            if (nom_colonne_actuelle == "Libelle")
            {
                // Test sortie
                if (String.IsNullOrEmpty(ecr.Libelle) && ecr.Num_ligne > 1 && m_total_ht > 0)
                {
                    await Enregistrer();
                }

                // Enter on a libellé shorter than 5 trimmed characters shows a message and stays
                // in the cell.
                if (ecr.Libelle == null || ecr.Libelle.Trim().Length < 5)
                {
                    await MessageService.AfficherMessage("Problème longueur libellé", "Le libelle doit faire plus de caractères...");
                    return;
                }
                if (m_type_saisie == "IM")
                {
                    // IM: the libellé is saved into the row first so CodeImmo can derive a default
                    // code from it.
                    await m_grid_ecritures.SaveCellAsync();
                    await CodeImmo(ecr);
                }
                // Opening Poste triggers OnCellEdit, which shows the account or asset-family
                // picker when the cell is empty.
                await m_grid_ecritures.EditCellAsync(rowIndex, "Poste");
                
            }
            else if (nom_colonne_actuelle == "Coeff_assujetissement")
            {
                // The sector cell is skipped when prorata is off, and the TVA code cell is skipped
                // for FG.
                if(m_prorata_tva == true)
                    await m_grid_ecritures.EditCellAsync(rowIndex, "Secteur_tva");
                else if (m_type_saisie == "IM")
                    await m_grid_ecritures.EditCellAsync(rowIndex, "Code_tva");
                else
                    await m_grid_ecritures.EditCellAsync(rowIndex, "Montant_ht");


            }            
            else if (nom_colonne_actuelle == "Secteur_tva")
            {
                if (m_type_saisie == "IM")
                {
                    await m_grid_ecritures.EditCellAsync(rowIndex, "Code_tva");
                    // The 50 ms pauses separate opening the cell editor, showing the TVA list and
                    // focusing it. combo_tva is the reference captured from the Code_tva edit
                    // template.
                    await Task.Delay(50);
                    await combo_tva.ShowPopupAsync();
                    await Task.Delay(50);
                    await combo_tva.FocusAsync();
                }
                else
                    await m_grid_ecritures.EditCellAsync(rowIndex, "Montant_ht");


            }
            else if (nom_colonne_actuelle == "Code_tva")
            {
                await m_grid_ecritures.EditCellAsync(rowIndex, "Montant_ht");
            }
            else if (nom_colonne_actuelle == "Montant_ht")
            {
                await m_grid_ecritures.EditCellAsync(rowIndex, "Montant_tva");

            }
            else if (nom_colonne_actuelle == "Montant_tva")
            {
                // FG rows end at the TVA amount; IM rows continue to the duration and the code.
                if (m_type_saisie == "IM")
                    await m_grid_ecritures.EditCellAsync(rowIndex, "Duree");
                else
                {
                    await m_grid_ecritures.EndEditAsync();
                    await AjouterLigne();
                }

            }
            else if (nom_colonne_actuelle == "Duree")
            {
                await m_grid_ecritures.EditCellAsync(rowIndex, "Code_Immo");

            }
            else if (nom_colonne_actuelle == "Code_Immo")
            {
                
                // Code_Immo is the last IM cell: editing ends, and AjouterLigne validates and adds
                // the next line.
                await m_grid_ecritures.EndEditAsync();
                await AjouterLigne();
            }


        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
        finally
        {
            StateHasChanged();
        }
    }
    /// <summary>
    /// Proposes a code immo when the line has none: the first 10 characters of the trimmed libellé,
    /// made distinct from the codes of immobilisations whose immo_exo_cpt is null and from the
    /// other grid lines. The code is then written into both the row and its grid cell. An existing
    /// code is left unchanged.
    /// </summary>
    private async Task CodeImmo(LigneFGImmo ligne)
    {
        try
        {
            if(ligne.Code_Immo == null || ligne.Code_Immo.Trim().Length == 0)
            {
                // Attribuer valeur par défaut
                string code_immo = ligne.Libelle.Trim();
                if(code_immo.Length>10)
                    code_immo = code_immo.Substring(0, 10);

                // Existing codes are fetched once. The DataTable.Select filter doubles single
                // quotes, so a libellé such as l'atelier still forms a valid filter.
                string requete = "select distinct immo_code from Immobilisation where immo_exo_cpt is null ";
                var dt = await DataService.QueryDataTableAsync(requete);
                if (dt == null)
                {
                    await MessageService.AfficherMessage("Erreur récupération immobilisations", "Impossible d'affecter un code immo auto à la ligne");
                    return;
                }
                int i = 0;
                // On each clash the counter grows. A 10-character code has its tail replaced by
                // the counter, and a shorter one has the counter appended. Compresseur air gives
                // Compresseu, then Compresse1 if that is taken, then Compresse2. Pompe gives
                // Pompe1, then Pompe12.
                while (dt.Select("immo_code='" + code_immo.Replace("'", "''") + "'").Length != 0)
                {
                    i++;
                    if(code_immo.Length == 10)
                    {
                        code_immo = code_immo.Substring(0,10- i.ToString().Length);
                        code_immo += i.ToString();

                    }
                    else
                    {
                        code_immo += i.ToString();
                    }
                    
                }

                foreach (LigneFGImmo la_ligne in m_lignes)
                {
                    if(la_ligne.Num_ligne == ligne.Num_ligne)
                        continue;
                    if(la_ligne.Code_Immo == code_immo)
                    {
                        i++;
                        if (code_immo.Length == 10)
                        {
                            code_immo = code_immo.Substring(0, 10 - i.ToString().Length);
                            code_immo += i.ToString();

                        }
                        else
                            code_immo += i.ToString();
                    }
                }


                // The grid row index is found by Num_ligne so that both the list item and the
                // visible cell receive the new code.
                int row_index = await m_grid_ecritures.GetRowIndexByPrimaryKey(ligne.Num_ligne);
                ligne.Code_Immo = code_immo;
                await m_grid_ecritures.UpdateCellAsync(row_index, "Code_Immo", code_immo);
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }

    }

    private async Task ExportVersCSV(BraleZo.Siteweb.Classe.Compta.Tab_EcrituresComptables tab)
    {
    }

    private async Task ExportVersExcel()
    {
    }

    /// <summary>
    /// Keeps the selected supplier and copies its intitulé into the editable label field.
    /// </summary>
    private async void OnComboBox_Fourn_ValueSelect(Syncfusion.Blazor.DropDowns.SelectEventArgs<PlanComptable> args)
    {
        try
        {

            m_fournisseur_sel = args.ItemData as PlanComptable;            
            if (m_fournisseur_sel != null)           
                m_libelle_fourn = m_fournisseur_sel.Pc_intitule;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    private async void OnComboBox_TVA_ValueSelect(LigneFGImmo args)
    {
        try
        {
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    /// <summary>
    /// Only the column layout reacts to the type here; m_type_saisie is set by the ValueChanged
    /// binding of the combo.
    /// </summary>
    private async void OnComboBox_Type_ValueSelect(Syncfusion.Blazor.DropDowns.SelectEventArgs<TypeSaisieFG> args)
    {
        try
        {
            if (args.ItemData.Code == "IM")
            {
                m_immo = true;
            }
            else
                m_immo = false;

            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    /// <summary>
    /// Last key released in the grid, recorded by onkeyup.
    /// </summary>
    public string pressedKey { get; set; }
    public async Task onkeyup(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
    {
        pressedKey = args.Key;

    }
    /// <summary>
    /// Enter moves from supplier to type, but only once a supplier is selected.
    /// </summary>
    public async void ComboFournKeyPressed(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
    {
        try
        {

            if (args.Key == "Enter")
            {
                if (m_fournisseur_sel == null)
                    return;
                StateHasChanged();
                await combo_fourn.FocusOutAsync();
                await combo_type.FocusAsync();
                
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    /// <summary>
    /// Enter in the supplier label moves focus to the type combo.
    /// </summary>
    public async void LibFournKeyPressed(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
    {
        try
        {

            if (args.Key == "Enter")
            {
                await combo_type.FocusAsync();
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    /// <summary>
    /// Enter moves from type to date, but only once a type is chosen.
    /// </summary>
    public async void ComboTypeKeyPressed(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
    {
        try
        {

            if (args.Key == "Enter")
            {
                if (m_type_saisie == null)
                    return;
                await combo_type.FocusOutAsync();
                await dt_saisie.FocusAsync();

            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Enter moves focus from the date to the piece number.
    /// </summary>
    public async void DateKeyPressed(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
    {
        try
        {
            if (args.Key == "Enter")
            {

                await dt_saisie.FocusOutAsync();
                await text_piece.Element.Value.FocusAsync();
                
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    /// <summary>
    /// Keeps m_Date_Saisie in step with the picker's change event, alongside the ValueChanged
    /// binding.
    /// </summary>
    private async Task ValueChangeHandler(Syncfusion.Blazor.Calendars.ChangedEventArgs<DateTime> args)
    {
        try
        {
            m_Date_Saisie = args.Value;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString(), false, true, false);
        }
    }
    /// <summary>
    /// Asks the JS helper selectElement to select the picker's content on focus, using its ID
    /// dt_fin.
    /// </summary>
    private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
    {
        try
        {
            await JSRuntime.InvokeVoidAsync("selectElement", id);
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Enter in the piece field starts line entry through DebuterSaisie.
    /// </summary>
    public async void RefPieceKeyPressed(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
    {
        try
        {

            if (args.Key == "Enter")
            {
                await DebuterSaisie();
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Shared keydown handler of the grid edit templates, which pass the row and their column name.
    /// Keys count only while the grid is editing. Enter resolves the row index from Num_ligne and
    /// hands over to TraiterColonneToucheEntree; F1 saves the whole invoice.
    /// </summary>
    public async void KeyDownHandler(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args, LigneFGImmo ecr, string nom_colonne_actuelle)
    {
        try
        {

            if (m_grid_ecritures.IsEdit)
            {
                if (args.Key == "Enter" )
                {

                    if(String.IsNullOrEmpty(nom_colonne_actuelle))
                        return;

                    int row_index = 0;
                    row_index = await m_grid_ecritures.GetRowIndexByPrimaryKey(ecr.Num_ligne);
                   
                    await TraiterColonneToucheEntree(ecr, row_index, nom_colonne_actuelle);
                }
                else if (args.Key == "F1")
                {
                    await Enregistrer();
                }
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Turns a cell click into editing that cell. The first selected cell gives the row and column
    /// indexes, and the column index is mapped to its field name. Skipped while
    /// TraiterColonneToucheEntree is moving the editor itself.
    /// </summary>
    public async System.Threading.Tasks.Task CellSelectHandler(CellSelectEventArgs<LigneFGImmo> args)
    {
        try
        {
            if (m_traiter_colonne_en_cours == true)
                return;

            var selectedCells = await m_grid_ecritures.GetSelectedRowCellIndexes();
            int CurrentEditRowIndex = (int)selectedCells[0].Item1;
            int CurrentEditCellIndex = (int)selectedCells[0].Item2;
            var columns = await m_grid_ecritures.GetColumnFieldNames();
            await m_grid_ecritures.EditCell(CurrentEditRowIndex, columns[CurrentEditCellIndex]);
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    private async void SupprimerEcritureSeletionnee()
    {
        
    }



    private async void OnActionBegin(ActionEventArgs<LigneFGImmo> args)
    {

    }

    private async void OnBeginEdit(BeginEditArgs<LigneFGImmo> args)
    {


    }
    /// <summary>
    /// Runs when a cell starts editing, and first asks the JS helper select to select the column's
    /// content. For an empty Poste it opens a picker: for FG the chart of accounts with
    /// m_poste_filtre set to 6, for IM the asset families. A choice writes the cells and jumps to
    /// Coeff_assujetissement; closing the picker without a choice cancels the edit.
    /// </summary>
    private async void OnCellEdit(CellEditArgs<LigneFGImmo> args)
    {
        try
        {
            int index = await this.m_grid_ecritures.GetRowIndexByPrimaryKeyAsync(args.Data.Num_ligne);
            await this.JSRuntime.InvokeVoidAsync("select", args.ColumnName);

            // The picker opens only when Poste is being edited with no value; a filled account is
            // edited as typed.
            if (args.ColumnName == "Poste" && args.Value == null)
            {
                // Editer le poste
                if (m_type_saisie == "FG")
                {
                    var reference = await DialogService.ShowAsync<DialogPlanComptable2>("Sélection d'un plan comptable", new MudBlazor.DialogParameters { { "m_searchString", "" }, { "m_forcer_selection", false }, { "m_poste_filtre", 6 } }, new MudBlazor.DialogOptions { BackdropClick = false, CloseButton = false, MaxWidth = MudBlazor.MaxWidth.Medium });
                    PlanComptable pc = await reference.GetReturnValueAsync<PlanComptable>();
                    if (pc != null)
                    {
                        // The account and its label are written into the row. Intitule is not
                        // editable in the grid, so pickers are the only way it gets filled.
                        await this.m_grid_ecritures.UpdateCellAsync(index, "Poste", pc.Pc_poste);
                        await this.m_grid_ecritures.UpdateCellAsync(index, "Intitule", pc.Pc_intitule);
                        await this.m_grid_ecritures.EditCellAsync(index, "Coeff_assujetissement");
                    }
                    else
                        args.Cancel = true;

                }
                else if (m_type_saisie == "IM")
                {
                    var reference = await DialogService.ShowAsync<DialogFamillesImmos>("Sélection d'une famille d'immobilisation", new MudBlazor.DialogParameters { }, new MudBlazor.DialogOptions { BackdropClick = false, CloseButton = false, MaxWidth = MudBlazor.MaxWidth.Medium });
                    FamilleImmo pc = await reference.GetReturnValueAsync<FamilleImmo>();
                    if (pc != null)
                    {
                        // Choosing a family also fills Duree from the family's duration in years.
                        await this.m_grid_ecritures.UpdateCellAsync(index, "Poste", pc.Fam_immo_imputation);
                        await this.m_grid_ecritures.UpdateCellAsync(index, "Intitule", pc.Fam_immo_libelle_immo);
                        await this.m_grid_ecritures.UpdateCellAsync(index, "Duree", pc.Fam_immo_duree_an);
                        await this.m_grid_ecritures.EditCellAsync(index, "Coeff_assujetissement");
                    }
                    else
                    {
                        args.Cancel = true;
                    }

                }

            }

           
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
        finally
        {

            // Always releases the navigation flag set by TraiterColonneToucheEntree, whatever the
            // outcome.
            m_traiter_colonne_en_cours = false;
        }
    }



    /// <summary>
    /// After each saved cell the row values are copied into m_lignes and the totals recomputed, so
    /// the header totals follow the grid.
    /// </summary>
    private async Task CellSavedHandler(CellSavedArgs<LigneFGImmo> args)
    {
        try
        {
            if (m_selection_en_cours == true)
                return;
            m_selection_en_cours = true;
            var index = await m_grid_ecritures.GetRowIndexByPrimaryKeyAsync(args.RowData.Num_ligne);
            await AssignerDataElementListe(args.Data);
            await CalculerSoldes();

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
        finally
        {
            m_selection_en_cours = false;
        }
    }
    private async void RowBound(RowDataBoundEventArgs<LigneFGImmo> args)
    {
        
    }

    /// <summary>
    /// Adds the class pbm to Libelle cells longer than 30 characters, the length at which
    /// Enregistrer cuts line libellés.
    /// </summary>
    private async void CustomizeCell(QueryCellInfoEventArgs<LigneFGImmo> args)
    {
        try
        {

            if (args == null)
                return;
            var data = args.Data;
            if (data == null)
                return;

            if (args.Column.Field == "Libelle" && data.Libelle != null && data.Libelle.Length > 30)
            {
                args.Cell.AddClass(new string[] { "pbm" });
            }

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Builds the page by hand: page title, a save chip, the title bar, the header controls, the
    /// totals, the lines grid and a style block. Sequence numbers are fixed per call site within
    /// each builder and must stay unique there for diffing. ValueChanged lambdas write straight
    /// into the fields, and AddComponentReferenceCapture fills the component references the
    /// handlers use.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Saisie FG immos")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", BraleZo.Siteweb.Classe.Divers.Constantes.m_padding_normal);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "id", "rowElement");
        builder.OpenElement(6, "div");

        // Menu enregistrement
        builder.OpenComponent<MudBlazor.MudMenu>(7);
        builder.AddAttribute(8, "ActivationEvent", MudBlazor.MouseEvent.LeftClick);
        builder.AddAttribute(9, "AnchorOrigin", MudBlazor.Origin.BottomCenter);
        builder.AddAttribute(10, "TransformOrigin", MudBlazor.Origin.TopCenter);
        builder.AddAttribute(11, "Dense", true);
        // The chip carries the click that calls Enregistrer.
        builder.AddAttribute(12, "ActivatorContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudBlazor.MudChip<string>>(0);
            b.AddAttribute(1, "Variant", MudBlazor.Variant.Filled);
            b.AddAttribute(2, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
            b.AddAttribute(3, "Color", MudBlazor.Color.Primary);
            b.AddAttribute(4, "Class", "background-theme texte-color-theme");
            b.AddAttribute(5, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Enregistrer()));
            b.AddAttribute(6, "ChildContent", (RenderFragment)(b2 => b2.AddContent(0, "Enregistrer")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(13, "<div class=\"separator\"></div>");

        // Titre
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "container-bralezo");
        builder.OpenComponent<MudBlazor.MudGrid>(16);
        builder.AddAttribute(17, "Spacing", 0);
        builder.AddAttribute(18, "Class", "align-content-center");
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudBlazor.MudItem>(0);
            b.AddAttribute(1, "xs", 12);
            b.AddAttribute(2, "ChildContent", (RenderFragment)(b2 => b2.AddMarkupContent(0, "<p class=\"text-center fw-bold\">Saisie FGs / Immobilisations</p>")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(20, "<div class=\"separator\"></div>");

        // Entête : fournisseur, type, date, pièce
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "container-bralezo");
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "col");

        builder.OpenElement(25, "label");
        builder.AddMarkupContent(26, "\n                        Fournisseur :\n                        ");
        // Supplier combo bound to m_fournisseur_sel as a PlanComptable object. Enter goes to
        // ComboFournKeyPressed and a selection goes to OnComboBox_Fourn_ValueSelect.
        builder.OpenComponent<Syncfusion.Blazor.DropDowns.SfComboBox<PlanComptable, PlanComptable>>(27);
        builder.AddAttribute(28, "Placeholder", "Sélectionner le fournisseur");
        builder.AddAttribute(29, "DataSource", m_liste_fournisseurs);
        builder.AddAttribute(30, "Width", "400px");
        builder.AddAttribute(31, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => ComboFournKeyPressed(e)));
        builder.AddAttribute(32, "Value", m_fournisseur_sel);
        builder.AddAttribute(33, "ValueChanged", EventCallback.Factory.Create<PlanComptable>(this, (PlanComptable valeur) => m_fournisseur_sel = valeur));
        builder.AddAttribute(34, "ValueExpression", (System.Linq.Expressions.Expression<Func<PlanComptable>>)(() => m_fournisseur_sel));
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<Syncfusion.Blazor.DropDowns.ComboBoxFieldSettings>(0);
            b.AddAttribute(1, "Value", "Pc_poste");
            b.AddAttribute(2, "Text", "Pc_intitule");
            b.CloseComponent();
            b.OpenComponent<Syncfusion.Blazor.DropDowns.ComboBoxEvents<PlanComptable, PlanComptable>>(3);
            b.AddAttribute(4, "OnValueSelect", EventCallback.Factory.Create<Syncfusion.Blazor.DropDowns.SelectEventArgs<PlanComptable>>(this, OnComboBox_Fourn_ValueSelect));
            b.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(36, r => combo_fourn = (Syncfusion.Blazor.DropDowns.SfComboBox<PlanComptable, PlanComptable>)r);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(37, "label");
        builder.AddAttribute(38, "class", "mr-4");
        builder.AddAttribute(39, "for", "input_lib_fourn");
        builder.AddMarkupContent(40, "\n                        Libellé fourn: ");
        builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(41);
        builder.AddAttribute(42, "id", "lib_fourn");
        builder.AddAttribute(43, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => LibFournKeyPressed(e)));
        builder.AddAttribute(44, "size", "30");
        builder.AddAttribute(45, "class", "border border-1 text-center");
        // Disabled together with the piece number once the header is locked.
        builder.AddAttribute(46, "disabled", m_disable_entete);
        builder.AddAttribute(47, "Value", m_libelle_fourn);
        builder.AddAttribute(48, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valeur) => m_libelle_fourn = valeur));
        builder.AddAttribute(49, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_libelle_fourn));
        builder.AddComponentReferenceCapture(50, r => text_fourn = (Microsoft.AspNetCore.Components.Forms.InputText)r);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(51, "label");
        builder.AddAttribute(52, "class", "mr-4");
        builder.AddMarkupContent(53, "\n                        Type :\n                        ");
        // Type combo whose value is the Code of the chosen TypeSaisieFG, so m_type_saisie receives
        // FG or IM.
        builder.OpenComponent<Syncfusion.Blazor.DropDowns.SfComboBox<string, TypeSaisieFG>>(54);
        builder.AddAttribute(55, "Placeholder", "Type de saisie");
        builder.AddAttribute(56, "DataSource", m_liste_type);
        builder.AddAttribute(57, "Width", "200px");
        builder.AddAttribute(58, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => ComboTypeKeyPressed(e)));
        builder.AddAttribute(59, "Value", m_type_saisie);
        builder.AddAttribute(60, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valeur) => m_type_saisie = valeur));
        builder.AddAttribute(61, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_type_saisie));
        builder.AddAttribute(62, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<Syncfusion.Blazor.DropDowns.ComboBoxFieldSettings>(0);
            b.AddAttribute(1, "Value", "Code");
            b.AddAttribute(2, "Text", "Libelle");
            b.CloseComponent();
            b.OpenComponent<Syncfusion.Blazor.DropDowns.ComboBoxEvents<string, TypeSaisieFG>>(3);
            b.AddAttribute(4, "OnValueSelect", EventCallback.Factory.Create<Syncfusion.Blazor.DropDowns.SelectEventArgs<TypeSaisieFG>>(this, OnComboBox_Type_ValueSelect));
            b.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(63, r => combo_type = (Syncfusion.Blazor.DropDowns.SfComboBox<string, TypeSaisieFG>)r);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(64, "<div class=\"separator\"></div>");

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "col");
        builder.AddMarkupContent(67, "<label>Date pièce :  </label>");
        // Date picker with a dd/MM/yyyy mask. Both ValueChanged and the ValueChange event set
        // m_Date_Saisie, and its ID dt_fin is passed to DateTimeFocusHandler.
        builder.OpenComponent<Syncfusion.Blazor.Calendars.SfDatePicker<DateTime>>(68);
        builder.AddAttribute(69, "ID", "dt_fin");
        builder.AddAttribute(70, "Placeholder", "Date du document");
        builder.AddAttribute(71, "Width", "160px");
        builder.AddAttribute(72, "Format", "dd/MM/yyyy");
        builder.AddAttribute(73, "EnableMask", true);
        builder.AddAttribute(74, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => DateKeyPressed(e)));
        builder.AddAttribute(75, "Value", m_Date_Saisie);
        builder.AddAttribute(76, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime valeur) => m_Date_Saisie = valeur));
        builder.AddAttribute(77, "ValueExpression", (System.Linq.Expressions.Expression<Func<DateTime>>)(() => m_Date_Saisie));
        builder.AddAttribute(78, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<Syncfusion.Blazor.Calendars.DatePickerEvents<DateTime>>(0);
            b.AddAttribute(1, "ValueChange", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.ChangedEventArgs<DateTime>>(this, ValueChangeHandler));
            b.AddAttribute(2, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => DateTimeFocusHandler(args, "dt_fin")));
            b.CloseComponent();
            b.OpenComponent<Syncfusion.Blazor.Calendars.DatePickerMaskPlaceholder>(3);
            b.AddAttribute(4, "Day", "jour");
            b.AddAttribute(5, "Month", "mois");
            b.AddAttribute(6, "Year", "année");
            b.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(79, r => dt_saisie = (Syncfusion.Blazor.Calendars.SfDatePicker<DateTime>)r);
        builder.CloseComponent();

        builder.OpenElement(80, "label");
        builder.AddAttribute(81, "class", "ml-4");
        builder.AddAttribute(82, "for", "input_num_piece");
        builder.AddMarkupContent(83, "\n                        N° de pièce (4 dern. chiffres) : ");
        builder.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputText>(84);
        builder.AddAttribute(85, "id", "num_piece");
        // maxlength 4 limits typing to four characters; VerifEntete checks that they form a
        // number.
        builder.AddAttribute(86, "maxlength", "4");
        builder.AddAttribute(87, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => RefPieceKeyPressed(e)));
        builder.AddAttribute(88, "size", "4");
        builder.AddAttribute(89, "class", "border border-1 text-center");
        builder.AddAttribute(90, "disabled", m_disable_entete);
        builder.AddAttribute(91, "Value", m_num_piece);
        builder.AddAttribute(92, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valeur) => m_num_piece = valeur));
        builder.AddAttribute(93, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_num_piece));
        builder.AddComponentReferenceCapture(94, r => text_piece = (Microsoft.AspNetCore.Components.Forms.InputText)r);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(95, "<label class=\"mx-2\"></label>");
        builder.OpenComponent<MudBlazor.MudButton>(96);
        builder.AddAttribute(97, "Class", "btn-theme");
        // The OK button does the same as Enter in the piece field.
        builder.AddAttribute(98, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => DebuterSaisie()));
        builder.AddAttribute(99, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudBlazor.MudIcon>(0);
            b.AddAttribute(1, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>");
            b.CloseComponent();
            b.AddMarkupContent(2, "OK\n                    ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(100, "<div class=\"separator\"></div>");

        // Totaux
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "container-bralezo");
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "m-1 row");
        builder.AddMarkupContent(105, "<div class=\"col-4\"><label class=\"mx-2\"></label></div>");
        builder.OpenElement(106, "div");
        builder.AddAttribute(107, "class", "col");
        builder.OpenElement(108, "label");
        builder.AddAttribute(109, "class", "mx-2 text-center");
        builder.AddContent(110, "TOTAL HT : ");
        // The totals are redrawn from the fields on each render. TTC is their sum, formatted for
        // fr-FR.
        builder.AddContent(111, m_total_ht.ToString("C2", new CultureInfo("fr-FR")));
        builder.CloseElement();
        builder.OpenElement(112, "label");
        builder.AddAttribute(113, "class", "mx-2 text-center");
        builder.AddContent(114, " TVA : ");
        builder.AddContent(115, m_total_tva.ToString("C2", new CultureInfo("fr-FR")));
        builder.CloseElement();
        builder.OpenElement(116, "label");
        builder.AddAttribute(117, "class", "mx-2 text-center");
        builder.AddContent(118, " TTC : ");
        builder.AddContent(119, (m_total_ht + m_total_tva).ToString("C2", new CultureInfo("fr-FR")));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Grille des lignes
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "id", "gridContainer");
        builder.AddAttribute(122, "style", "display: flex; flex-direction: column;");
        // Lines grid bound to m_lignes in batch edit mode with single-row selection. Edits go
        // through the edit templates below, whose keydown handlers drive navigation.
        builder.OpenComponent<SfGrid<LigneFGImmo>>(123);
        builder.AddAttribute(124, "onkeyup", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, onkeyup));
        builder.AddAttribute(125, "ID", "grid");
        builder.AddAttribute(126, "DataSource", m_lignes);
        builder.AddAttribute(127, "Height", "100%");
        builder.AddAttribute(128, "Width", "100%");
        builder.AddAttribute(129, "AllowSorting", true);
        builder.AddAttribute(130, "AllowFiltering", true);
        builder.AddAttribute(131, "AllowResizing", true);
        builder.AddAttribute(132, "AllowPaging", false);
        builder.AddAttribute(133, "GridLines", Syncfusion.Blazor.Grids.GridLine.Default);
        builder.AddAttribute(134, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<GridFilterSettings>(0);
            b.AddAttribute(1, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
            b.CloseComponent();

            b.OpenComponent<GridEditSettings>(2);
            // No confirmation dialog appears on batch save or delete.
            b.AddAttribute(3, "ShowConfirmDialog", false);
            b.AddAttribute(4, "AllowEditing", true);
            b.AddAttribute(5, "AllowDeleting", true);
            b.AddAttribute(6, "Mode", Syncfusion.Blazor.Grids.EditMode.Batch);
            b.CloseComponent();

            b.OpenComponent<GridEvents<LigneFGImmo>>(7);
            b.AddAttribute(8, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<LigneFGImmo>>(this, RowBound));
            b.AddAttribute(9, "QueryCellInfo", EventCallback.Factory.Create<QueryCellInfoEventArgs<LigneFGImmo>>(this, CustomizeCell));
            b.AddAttribute(10, "OnBeginEdit", EventCallback.Factory.Create<BeginEditArgs<LigneFGImmo>>(this, OnBeginEdit));
            b.AddAttribute(11, "OnActionBegin", EventCallback.Factory.Create<ActionEventArgs<LigneFGImmo>>(this, OnActionBegin));
            b.AddAttribute(12, "OnCellEdit", EventCallback.Factory.Create<CellEditArgs<LigneFGImmo>>(this, OnCellEdit));
            // CellSaved copies values back into m_lignes, CellSelected turns a click into an edit,
            // and OnCellEdit shows the pickers.
            b.AddAttribute(13, "CellSaved", EventCallback.Factory.Create<CellSavedArgs<LigneFGImmo>>(this, CellSavedHandler));
            b.AddAttribute(14, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<LigneFGImmo>>(this, CellSelectHandler));
            b.CloseComponent();

            b.OpenComponent<GridSelectionSettings>(15);
            b.AddAttribute(16, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Row);
            b.AddAttribute(17, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
            b.CloseComponent();

            // Barre d'outils
            b.OpenComponent<Syncfusion.Blazor.Navigations.SfToolbar>(18);
            b.AddAttribute(19, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<Syncfusion.Blazor.Navigations.ToolbarItems>(0);
                b2.AddAttribute(1, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenComponent<Syncfusion.Blazor.Navigations.ToolbarItem>(0);
                    b3.AddAttribute(1, "Type", Syncfusion.Blazor.Navigations.ItemType.Input);
                    b3.AddAttribute(2, "Template", (RenderFragment)(b4 =>
                    {
                        b4.OpenElement(0, "div");
                        b4.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(1);
                        b4.AddAttribute(2, "id", "addButton");
                        b4.AddAttribute(3, "class", "btn-theme");
                        // Calls the same AjouterLigne as Enter at the end of a row, validation
                        // included.
                        b4.AddAttribute(4, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Func<Task>(AjouterLigne)));
                        b4.AddAttribute(5, "ChildContent", (RenderFragment)(b5 => b5.AddContent(0, "Ajouter ligne")));
                        b4.CloseComponent();
                        b4.CloseElement();
                    }));
                    b3.CloseComponent();

                    b3.OpenComponent<Syncfusion.Blazor.Navigations.ToolbarItem>(3);
                    b3.AddAttribute(4, "Type", Syncfusion.Blazor.Navigations.ItemType.Input);
                    b3.AddAttribute(5, "Template", (RenderFragment)(b4 =>
                    {
                        b4.OpenElement(0, "div");
                        b4.OpenComponent<Syncfusion.Blazor.Buttons.SfButton>(1);
                        b4.AddAttribute(2, "id", "delButton");
                        b4.AddAttribute(3, "class", "btn-theme");
                        b4.AddAttribute(4, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(SupprimerEcritureSeletionnee)));
                        b4.AddAttribute(5, "ChildContent", (RenderFragment)(b5 => b5.AddMarkupContent(0, "Supprimer l'écriture sélectionnée")));
                        b4.CloseComponent();
                        b4.CloseElement();
                    }));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
            }));
            b.CloseComponent();

            // Colonnes
            b.OpenComponent<GridColumns>(20);
            b.AddAttribute(21, "ChildContent", (RenderFragment)(b2 =>
            {
                // Ligne
                b2.OpenComponent<GridColumn>(0);
                b2.AddAttribute(1, "Field", "Num_ligne");
                // Num_ligne is the primary key used by the GetRowIndexByPrimaryKey calls; it is
                // not editable.
                b2.AddAttribute(2, "IsPrimaryKey", true);
                b2.AddAttribute(3, "HeaderText", "Ligne");
                b2.AddAttribute(4, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(5, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(6, "Visible", true);
                b2.AddAttribute(7, "Width", "4%");
                b2.AddAttribute(8, "AllowEditing", false);
                b2.CloseComponent();

                // Libellé
                b2.OpenComponent<GridColumn>(9);
                b2.AddAttribute(10, "Field", "Libelle");
                b2.AddAttribute(11, "HeaderText", "Libellé");
                b2.AddAttribute(12, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(13, "Type", Syncfusion.Blazor.Grids.ColumnType.String);
                b2.AddAttribute(14, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                b2.AddAttribute(15, "Width", "20%");
                b2.AddAttribute(16, "Visible", true);
                b2.AddAttribute(17, "EditTemplate", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo ecr = context as LigneFGImmo;
                    if (ecr != null)
                    {
                        b3.OpenElement(0, "input");
                        b3.AddAttribute(1, "type", "text");
                        b3.AddAttribute(2, "class", "form-control");
                        b3.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => KeyDownHandler(e, ecr, "Libelle")));
                        b3.AddAttribute(4, "value", BindConverter.FormatValue(ecr.Libelle));
                        // oninput writes the libellé on every keystroke, so KeyDownHandler sees
                        // the current text when Enter is pressed.
                        b3.AddAttribute(5, "oninput", EventCallback.Factory.CreateBinder(this, (string valeur) => ecr.Libelle = valeur, ecr.Libelle));
                        b3.SetUpdatesAttributeName("value");
                        b3.CloseElement();
                    }
                }));
                b2.CloseComponent();

                // Compte
                b2.OpenComponent<GridColumn>(18);
                b2.AddAttribute(19, "Field", "Poste");
                b2.AddAttribute(20, "HeaderText", "Compte");
                b2.AddAttribute(21, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(22, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(23, "Width", "7%");
                b2.AddAttribute(24, "EditTemplate", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo ecr = context as LigneFGImmo;
                    if (ecr != null)
                    {
                        b3.OpenElement(0, "input");
                        b3.AddAttribute(1, "type", "text");
                        b3.AddAttribute(2, "class", "form-control");
                        b3.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => KeyDownHandler(e, ecr, "Poste")));
                        b3.AddAttribute(4, "value", BindConverter.FormatValue(ecr.Poste));
                        // The account binds as a nullable int on each input; VerifLignes later
                        // requires it to have eight digits.
                        b3.AddAttribute(5, "oninput", EventCallback.Factory.CreateBinder(this, (int? valeur) => ecr.Poste = valeur, ecr.Poste));
                        b3.SetUpdatesAttributeName("value");
                        b3.CloseElement();
                    }
                }));
                b2.CloseComponent();

                // Intitulé
                b2.OpenComponent<GridColumn>(25);
                b2.AddAttribute(26, "Field", "Intitule");
                b2.AddAttribute(27, "HeaderText", "Intitulé");
                b2.AddAttribute(28, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(29, "Type", Syncfusion.Blazor.Grids.ColumnType.String);
                b2.AddAttribute(30, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(31, "Width", "10%");
                b2.AddAttribute(32, "Visible", true);
                b2.AddAttribute(33, "AllowEditing", false);
                b2.CloseComponent();

                // Coeff assujetissement
                b2.OpenComponent<GridColumn>(34);
                b2.AddAttribute(35, "Field", "Coeff_assujetissement");
                b2.AddAttribute(36, "HeaderText", "Coeff assujetissement");
                b2.AddAttribute(37, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(38, "Type", Syncfusion.Blazor.Grids.ColumnType.String);
                b2.AddAttribute(39, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(40, "Width", "4%");
                b2.AddAttribute(41, "Visible", true);
                b2.AddAttribute(42, "AllowEditing", true);
                // The display shows the coefficient with a tooltip explaining it; AjouterLigne
                // starts it at 100.
                b2.AddAttribute(43, "Template", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo item = context as LigneFGImmo;
                    if (item != null)
                    {
                        b3.OpenComponent<Syncfusion.Blazor.Popups.SfTooltip>(0);
                        b3.AddAttribute(1, "Position", Syncfusion.Blazor.Popups.Position.TopLeft);
                        b3.AddAttribute(2, "ContentTemplate", (RenderFragment)(b4 => b4.AddMarkupContent(0, "\n                                        Proportion d'utilisation du bien/service à des opérations imposables ( si uniquement destiné à l'activité de l'entreprise, mettre 100% ).\n                                    ")));
                        b3.AddAttribute(3, "ChildContent", (RenderFragment)(b4 =>
                        {
                            b4.OpenElement(0, "span");
                            b4.AddAttribute(1, "style", "display: block; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; font-size: " + BraleZo.Siteweb.Classe.Divers.Constantes.m_font_size_grid + ";");
                            b4.AddContent(2, item.Coeff_assujetissement);
                            b4.CloseElement();
                        }));
                        b3.CloseComponent();
                    }
                }));
                b2.AddAttribute(44, "EditTemplate", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo item = context as LigneFGImmo;
                    if (item != null)
                    {
                        b3.OpenElement(0, "input");
                        b3.AddAttribute(1, "type", "text");
                        b3.AddAttribute(2, "class", "form-control");
                        b3.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => KeyDownHandler(e, item, "Coeff_assujetissement")));
                        b3.AddAttribute(4, "value", BindConverter.FormatValue(item.Coeff_assujetissement));
                        b3.AddAttribute(5, "oninput", EventCallback.Factory.CreateBinder(this, (int? valeur) => item.Coeff_assujetissement = valeur, item.Coeff_assujetissement));
                        b3.SetUpdatesAttributeName("value");
                        b3.CloseElement();
                        b3.OpenComponent<Syncfusion.Blazor.Popups.SfTooltip>(6);
                        b3.AddAttribute(7, "Position", Syncfusion.Blazor.Popups.Position.TopLeft);
                        b3.AddAttribute(8, "OpensOn", "Focus");
                        b3.AddAttribute(9, "Target", ".form-control");
                        b3.AddAttribute(10, "ContentTemplate", (RenderFragment)(b4 => b4.AddMarkupContent(0, "\n                                        Proportion d'utilisation du bien/service à des opérations imposables ( si uniquement destiné à l'activité de l'entreprise, mettre 100% ).\n                                    ")));
                        b3.CloseComponent();
                    }
                }));
                b2.CloseComponent();

                // Secteur
                b2.OpenComponent<GridColumn>(45);
                b2.AddAttribute(46, "Field", "Secteur_tva");
                b2.AddAttribute(47, "HeaderText", "Secteur");
                b2.AddAttribute(48, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(49, "Type", Syncfusion.Blazor.Grids.ColumnType.Integer);
                b2.AddAttribute(50, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(51, "Width", "4%");
                // The sector column is shown only when prorata applies.
                b2.AddAttribute(52, "Visible", m_prorata_tva);
                b2.AddAttribute(53, "Template", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo item = context as LigneFGImmo;
                    if (item != null)
                    {
                        b3.OpenComponent<Syncfusion.Blazor.Popups.SfTooltip>(0);
                        b3.AddAttribute(1, "Position", Syncfusion.Blazor.Popups.Position.TopLeft);
                        b3.AddAttribute(2, "ContentTemplate", (RenderFragment)(b4 => b4.AddMarkupContent(0, "\n                                        1 - Secteur exonéré de TVA : Vente de carburants, lubrifiants, tabac, batteries, ...<br>\n                                        2 - Secteur supportant la TVA : Boutique, Prestations de services, ...<br>\n                                        3 - Ensemble de l'entreprise : Administration, bâtiments, personnel, ...<br>")));
                        b3.AddAttribute(3, "ChildContent", (RenderFragment)(b4 =>
                        {
                            b4.OpenElement(0, "span");
                            b4.AddAttribute(1, "style", "font-size: " + BraleZo.Siteweb.Classe.Divers.Constantes.m_font_size_grid + ";");
                            b4.AddContent(2, item.Secteur_tva);
                            b4.CloseElement();
                        }));
                        b3.CloseComponent();
                    }
                }));
                b2.AddAttribute(54, "EditTemplate", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo item = context as LigneFGImmo;
                    if (item != null)
                    {
                        b3.OpenElement(0, "input");
                        b3.AddAttribute(1, "type", "text");
                        b3.AddAttribute(2, "class", "form-control");
                        b3.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => KeyDownHandler(e, item, "Secteur_tva")));
                        b3.AddAttribute(4, "value", BindConverter.FormatValue(item.Secteur_tva));
                        b3.AddAttribute(5, "oninput", EventCallback.Factory.CreateBinder(this, (int? valeur) => item.Secteur_tva = valeur, item.Secteur_tva));
                        b3.SetUpdatesAttributeName("value");
                        b3.CloseElement();
                        b3.OpenComponent<Syncfusion.Blazor.Popups.SfTooltip>(6);
                        b3.AddAttribute(7, "Position", Syncfusion.Blazor.Popups.Position.TopLeft);
                        b3.AddAttribute(8, "OpensOn", "Focus");
                        b3.AddAttribute(9, "Target", ".form-control");
                        b3.AddAttribute(10, "ContentTemplate", (RenderFragment)(b4 => b4.AddMarkupContent(0, "\n                                        1 - Secteur exonéré de TVA : Vente de carburants, lubrifiants, tabac, batteries, ...<br>\n                                        2 - Secteur supportant la TVA : Boutique, Prestations de services, ...<br>\n                                        3 - Ensemble de l'entreprise : Administration, bâtiments, personnel, ...<br>")));
                        b3.CloseComponent();
                    }
                }));
                b2.CloseComponent();

                // Code TVA
                b2.OpenComponent<GridColumn>(55);
                b2.AddAttribute(56, "Field", "Code_tva");
                b2.AddAttribute(57, "HeaderText", "C.TVA");
                b2.AddAttribute(58, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(59, "Type", Syncfusion.Blazor.Grids.ColumnType.Integer);
                b2.AddAttribute(60, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(61, "Width", "4%");
                b2.AddAttribute(62, "Visible", m_immo);
                b2.AddAttribute(63, "Template", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo item = context as LigneFGImmo;
                    if (item != null)
                    {
                        // Shows the rate libellé for the stored Tva_id, and nothing when the line
                        // has no code.
                        if (item.Code_tva.HasValue)
                            b3.AddContent(0, m_liste_tva.FirstOrDefault(x => x.Tva_id == item.Code_tva).Tva_libelle ?? "");
                    }
                }));
                b2.AddAttribute(64, "EditTemplate", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo item = context as LigneFGImmo;
                    if (item != null)
                    {
                        // Edit combo over m_liste_tva, bound by Tva_id. Its reference is captured
                        // into combo_tva for TraiterColonneToucheEntree.
                        b3.OpenComponent<Syncfusion.Blazor.DropDowns.SfComboBox<int?, Tva>>(0);
                        b3.AddAttribute(1, "DataSource", m_liste_tva);
                        b3.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => KeyDownHandler(e, item, "Code_tva")));
                        b3.AddAttribute(3, "Value", item.Code_tva);
                        b3.AddAttribute(4, "ValueChanged", EventCallback.Factory.Create<int?>(this, (int? valeur) => item.Code_tva = valeur));
                        b3.AddAttribute(5, "ValueExpression", (System.Linq.Expressions.Expression<Func<int?>>)(() => item.Code_tva));
                        b3.AddAttribute(6, "ChildContent", (RenderFragment)(b4 =>
                        {
                            b4.OpenComponent<Syncfusion.Blazor.DropDowns.ComboBoxFieldSettings>(0);
                            b4.AddAttribute(1, "Value", "Tva_id");
                            b4.AddAttribute(2, "Text", "Tva_libelle");
                            b4.CloseComponent();
                        }));
                        b3.AddComponentReferenceCapture(7, r => combo_tva = (Syncfusion.Blazor.DropDowns.SfComboBox<int?, Tva>)r);
                        b3.CloseComponent();
                    }
                }));
                b2.CloseComponent();

                // Montant HT
                b2.OpenComponent<GridColumn>(65);
                b2.AddAttribute(66, "Field", "Montant_ht");
                b2.AddAttribute(67, "HeaderText", "Mt. HT");
                b2.AddAttribute(68, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(69, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                b2.AddAttribute(70, "Format", "C2");
                b2.AddAttribute(71, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                b2.AddAttribute(72, "Width", "8%");
                b2.AddAttribute(73, "Visible", true);
                b2.AddAttribute(74, "EditTemplate", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo ecr = context as LigneFGImmo;
                    if (ecr != null)
                    {
                        b3.OpenElement(0, "input");
                        b3.AddAttribute(1, "type", "text");
                        b3.AddAttribute(2, "class", "form-control");
                        b3.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => KeyDownHandler(e, ecr, "Montant_ht")));
                        b3.AddAttribute(4, "value", BindConverter.FormatValue(ecr.Montant_ht));
                        // Amounts bind on change rather than on input, so the value is written
                        // when the field is committed.
                        b3.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? valeur) => ecr.Montant_ht = valeur, ecr.Montant_ht));
                        b3.SetUpdatesAttributeName("value");
                        b3.CloseElement();
                    }
                }));
                b2.CloseComponent();

                // Montant TVA
                b2.OpenComponent<GridColumn>(75);
                b2.AddAttribute(76, "Field", "Montant_tva");
                b2.AddAttribute(77, "HeaderText", "Mt. TVA");
                b2.AddAttribute(78, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(79, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                b2.AddAttribute(80, "Format", "C2");
                b2.AddAttribute(81, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                b2.AddAttribute(82, "Width", "8%");
                b2.AddAttribute(83, "Visible", true);
                b2.AddAttribute(84, "EditTemplate", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo ecr = context as LigneFGImmo;
                    if (ecr != null)
                    {
                        b3.OpenElement(0, "input");
                        b3.AddAttribute(1, "type", "text");
                        b3.AddAttribute(2, "class", "form-control");
                        b3.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => KeyDownHandler(e, ecr, "Montant_tva")));
                        b3.AddAttribute(4, "value", BindConverter.FormatValue(ecr.Montant_tva));
                        b3.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? valeur) => ecr.Montant_tva = valeur, ecr.Montant_tva));
                        b3.SetUpdatesAttributeName("value");
                        b3.CloseElement();
                    }
                }));
                b2.CloseComponent();

                // Durée
                b2.OpenComponent<GridColumn>(85);
                b2.AddAttribute(86, "Field", "Duree");
                b2.AddAttribute(87, "HeaderText", "Durée");
                b2.AddAttribute(88, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(89, "Type", Syncfusion.Blazor.Grids.ColumnType.Integer);
                b2.AddAttribute(90, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(91, "Width", "4%");
                // The duration and code columns follow m_immo, as Code_tva does.
                b2.AddAttribute(92, "Visible", m_immo);
                b2.AddAttribute(93, "AllowEditing", true);
                b2.AddAttribute(94, "EditTemplate", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo ecr = context as LigneFGImmo;
                    if (ecr != null)
                    {
                        b3.OpenElement(0, "input");
                        b3.AddAttribute(1, "type", "text");
                        b3.AddAttribute(2, "class", "form-control");
                        b3.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => KeyDownHandler(e, ecr, "Duree")));
                        b3.AddAttribute(4, "value", BindConverter.FormatValue(ecr.Duree));
                        b3.AddAttribute(5, "oninput", EventCallback.Factory.CreateBinder(this, (int? valeur) => ecr.Duree = valeur, ecr.Duree));
                        b3.SetUpdatesAttributeName("value");
                        b3.CloseElement();
                    }
                }));
                b2.CloseComponent();

                // Code immo
                b2.OpenComponent<GridColumn>(95);
                b2.AddAttribute(96, "Field", "Code_Immo");
                b2.AddAttribute(97, "HeaderText", "Code");
                b2.AddAttribute(98, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(99, "Type", Syncfusion.Blazor.Grids.ColumnType.String);
                b2.AddAttribute(100, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b2.AddAttribute(101, "Width", "5%");
                b2.AddAttribute(102, "Visible", m_immo);
                b2.AddAttribute(103, "AllowEditing", true);
                b2.AddAttribute(104, "EditTemplate", (RenderFragment<object>)(context => b3 =>
                {
                    LigneFGImmo ecr = context as LigneFGImmo;
                    if (ecr != null)
                    {
                        b3.OpenElement(0, "input");
                        b3.AddAttribute(1, "type", "text");
                        b3.AddAttribute(2, "class", "form-control");
                        b3.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (Microsoft.AspNetCore.Components.Web.KeyboardEventArgs e) => KeyDownHandler(e, ecr, "Code_Immo")));
                        b3.AddAttribute(4, "value", BindConverter.FormatValue(ecr.Code_Immo));
                        b3.AddAttribute(5, "oninput", EventCallback.Factory.CreateBinder(this, (string valeur) => ecr.Code_Immo = valeur, ecr.Code_Immo));
                        b3.SetUpdatesAttributeName("value");
                        b3.CloseElement();
                    }
                }));
                b2.CloseComponent();
            }));
            b.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(135, r => m_grid_ecritures = (SfGrid<LigneFGImmo>)r);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // Page-level CSS rules for headings, highlight classes, right alignment and the date
        // picker width.
        builder.AddMarkupContent(136, "<style>\n    h1 {\n        color: black;\n        text-align: center;\n        /* font-family: Monaco; */\n    }\n\n    .pointé {\n        background-color: #ffff33 !important;\n        color: black !important;\n    }\n\n    .pointe_apres {\n        background-color: #871ee5 !important;\n        color: black !important;\n    }\n\n    .text-right {\n        text-align: right;\n    }\n\n    @media (max-width: 600px) {\n        .text-right {\n            text-align: left !important;\n        }\n    }\n\n    .MaMudDatePicker {\n        min-width: 135px;\n    }\n\n    .coul_bloq {\n        background-color: slategray !important;\n    }\n\n    .coul_ref {\n        background-color: lightcoral !important;\n    }\n\n</style>");
    }
}
