/*
 * Drives a Blazor page for entering a purchase document (invoice, delivery note or credit note)
 * into stock line by line, or for showing an existing one read-only with options to reverse it or
 * change its supplier. ChargerPage reads the query string and fills the supplier, VAT and article
 * caches. It then either loads a document and locks the header, or lists the documents still
 * awaiting validation. In entry mode the Enter key moves focus through the header to the TVA box,
 * whose Enter calls DebuterSaisie. From there KeyDownHandler sends grid keys to
 * TraiterColonneToucheEntree, which finds articles, computes amounts and appends lines.
 * Enregistrer checks the typed totals against the summed lines before Facture_achat saves them.
 * Fac, m_lignes, the parsed totals and the shared CancellationTokenSource are the state that these
 * methods pass between each other.
 */
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Classe.Stocks;
using BraleZo.Siteweb.Classe.Stocks.Articles;
using BraleZo.Siteweb.Components.Dialog.Compta.Saisie;
using BraleZo.Siteweb.Components.Dialog.Stocks;
using BraleZo.Siteweb.Components.Dialog.Stocks.Articles;
using BraleZo.Siteweb.Components.Dialog.Stocks.Factures;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using Blazored.LocalStorage;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using Microsoft.AspNetCore.Authentication;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using MudBlazor.Extensions;
using static MudBlazor.Colors;
using System.Data;
using Microsoft.Extensions.Options;
using MudBlazor.Utilities;
using System.Reflection.Metadata;

namespace BraleZo.Siteweb.Components.Pages.Stocks.Stocks
{
    /// <summary>
    /// Only users holding one of these roles can open the route; the component builds its markup by
    /// hand in BuildRenderTree instead of from a Razor template.
    /// </summary>
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    [Route("/saisie_achat")]
  
    public class PageSaisieAchat : ComponentBase
    {
        /// <summary>
        /// Services supplied by dependency injection. The page mainly calls DataService for queries
        /// and transactions, DialogService for MudBlazor dialogs and error display, MessageService
        /// for messages and yes/no questions, Snackbar, JSRuntime, NavigationManager and
        /// UtilisateurService.
        /// </summary>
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
        private ProtectedSessionStorage ProtectedSessionStore { get; set; }

        [Inject]
        private ISnackbar Snackbar { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private IHttpContextAccessor HttpContextAccessor { get; set; }

        /// <summary>
        /// Runs every SQL query on this page and holds the current transaction, which the catch
        /// blocks of Enregistrer, ContrePasser and ChangerFourn roll back when one is still open.
        /// </summary>
        [Inject]
        private IDataService DataService { get; set; }

        [Inject]
        private IThemeService ThemeService { get; set; }

        [Inject]
        private AuthService AuthService { get; set; }

        /// <summary>
        /// Provides the signed-in user; when its utilisateur is null, saving, reversing and
        /// changing the supplier all stop with an error snackbar.
        /// </summary>
        [Inject]
        private UtilisateurService UtilisateurService { get; set; }

        [Inject]
        private ParametresService ParametresService { get; set; }

        [Inject]
        private IUtilService UtilService { get; set; }

        [Inject]
        private IDialogService DialogService { get; set; }

        [Inject]
        private ILocalStorageService LocalStorage { get; set; }

        [Inject]
        private HttpClient HttpClient { get; set; }

        [Inject]
        private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        [Inject]
        private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }

        /// <summary>
        /// Holds the name of the last key released inside the grid, as written by onkeyup.
        /// </summary>
        public string pressedKey { get; set; }

        /// <summary>
        /// Bound to the grid's onkeyup event. It only stores the key name and awaits nothing, so it
        /// completes synchronously.
        /// </summary>
        public async Task onkeyup(KeyboardEventArgs args)
        {
            pressedKey = args.Key;
        }

        /// <summary>
        /// Enter in the supplier combo moves focus to the type combo, but only after a supplier is
        /// chosen; in read-only mode the key is ignored. Being async void, it must catch its own
        /// exceptions, which it shows through ClassErreur.
        /// </summary>
        public async void ComboFournKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (m_visu_seul)
                {
                    return;
                }
            
                if (args.Key == "Enter")
                {        
                    if (m_fournisseur_sel == null)
                    {return; }
               
                    // Re-renders before leaving the combo so the bound selection is drawn before
                    // focus moves on.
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
        /// Enter in the supplier label box jumps straight to the type combo, with no check on the
        /// label's content.
        /// </summary>
        public async void LibFournKeyPressed(KeyboardEventArgs args)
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
        /// Enter in the type combo moves on to the date picker, but only once m_type_saisie holds a
        /// code (F, B or A).
        /// </summary>
        public async void ComboTypeKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    if (m_type_saisie == null)
                    { return; }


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
        /// Enter in the date picker moves focus to the piece-number input.
        /// </summary>
        public async void DateKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await dt_saisie.FocusOutAsync();
                    // Element is only filled after the InputText has rendered; reading Value
                    // before then throws, and the catch shows the error.
                    await text_piece.Element.Value.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Mirrors the picker's new value into m_Date_Saisie; the ValueChanged binding in
        /// BuildRenderTree writes the same field.
        /// </summary>
        private async Task ValueChangeHandler(ChangedEventArgs<DateTime> args)
        {
            try
            {
                m_Date_Saisie = args.Value;
            }
            catch (Exception ex1)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex1.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Called when the date picker gains focus; it passes the picker's id ("dt_fin" in
        /// BuildRenderTree) to the browser function selectElement.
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
        /// Keeps the selected supplier and copies its Nom_fourn into the editable label. That label
        /// is what the save confirmation and the invoice dialog display. A selection with no item
        /// leaves the previous label in place.
        /// </summary>
        private async void OnComboBox_Fourn_ValueSelect(SelectEventArgs<Fournisseur> args)
        {
            try
            {
                m_fournisseur_sel = args.ItemData;
                 
                    if (m_fournisseur_sel != null)
                {
                    m_libelle_fourn = m_fournisseur_sel.Nom_fourn;
                }
                StateHasChanged();
            }
            catch (Exception ex1)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex1.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Only triggers a re-render.
        /// </summary>
        private async void OnComboBox_TVA_ValueSelect(LigneAchat args)
        {
            try
            {
               
                StateHasChanged();
            }
            catch (Exception ex1)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex1.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Re-renders after a type is picked; the code itself reaches m_type_saisie through the
        /// ValueChanged binding.
        /// </summary>
        private async void OnComboBox_Type_ValueSelect(SelectEventArgs<TypeSaisieFG> args)
        {
            try
            {

                StateHasChanged();
            }
            catch (Exception ex1)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex1.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Enter in the piece-number box moves on to the HT total box.
        /// </summary>
        public async void RefPieceKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await text_ht.Element.Value.FocusAsync();
                }
              
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Enter in the HT total box moves on to the TVA total box.
        /// </summary>
        public async void RefHTKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await text_tva.Element.Value.FocusAsync();
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Enter in the TVA total box ends the header: DebuterSaisie checks it and opens the first
        /// grid line, just as the OK button does.
        /// </summary>
        public async void RefTVAKeyPressed(KeyboardEventArgs args)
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
        /// Keyboard handler attached to every editable grid cell template. It acts only while the
        /// grid is editing a cell. Enter hands the row and column name to
        /// TraiterColonneToucheEntree, and F1 saves with validation at once.
        /// </summary>
        public async void KeyDownHandler(KeyboardEventArgs args, LigneAchat ecr, string nom_colonne_actuelle)
        {
            try
            {
                if (m_grid_ecritures.IsEdit)
                {
                    if (args.Key == "Enter")
                    {
                        if (String.IsNullOrEmpty(nom_colonne_actuelle))
                        {

                            return;
                        }
                        // The row index comes from the grid by primary key (Num_ligne) because
                        // sorting is enabled, so a line's position in m_lignes need not match its
                        // displayed row.
                        int rowIndex = await m_grid_ecritures.GetRowIndexByPrimaryKey(ecr.Num_ligne);

                        await TraiterColonneToucheEntree(ecr, rowIndex, nom_colonne_actuelle);
                    }
                    else
                    {
                        if (args.Key == "F1")
                        {
                            await Enregistrer(true, true);
                        }
                    }


                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }    

        /// <summary>
        /// Registration number of an existing document; a value above 0 makes ChargerPage open that
        /// document read-only through RecupererFacNumEnregistrement.
        /// </summary>
        [Parameter]
        public int m_num_fac { get; set; }

        /// <summary>
        /// Id of an existing document, also filled from the "id" query value; it is used with
        /// m_type_doc when m_num_fac is 0.
        /// </summary>
        [Parameter]
        public int m_doc_id { get; set; }

        /// <summary>
        /// Document type passed to RecupererFacId, filled from the "type" query value.
        /// </summary>
        [Parameter]
        public string m_type_doc { get; set; }

        /// <summary>
        /// The document being entered or shown. It is replaced when a document is loaded or the
        /// page is reset, and its Fa_id keeps the duplicate check from matching the document
        /// itself.
        /// </summary>
        Facture_achat Fac = new Facture_achat();
        /// <summary>
        /// Grid data source. Num_ligne is the grid's primary key and new lines take the highest
        /// number plus one.
        /// </summary>
        List<LigneAchat> m_lignes = new List<LigneAchat>();
        /// <summary>
        /// Raw text of the HT and TVA total inputs; VerifEntete parses them into ht_saisie and
        /// tva_saisie.
        /// </summary>
        private string m_st_total_ht_saisie { get; set; }
        private string m_st_total_tva_saisie { get; set; }
        /// <summary>
        /// Parsed header totals; Enregistrer stores them on Fac and uses their sum in the
        /// confirmation message.
        /// </summary>
        decimal ht_saisie = 0;
        decimal tva_saisie = 0;
        /// <summary>
        /// Totals summed from the lines by CalculerSoldes, shown under the header and compared with
        /// the typed totals when validating.
        /// </summary>
        decimal m_total_ht_calc = 0;
        decimal m_total_tva_calc = 0;
        /// <summary>
        /// Start of the open fiscal year, written by RecupDebutExercice.
        /// </summary>
        private DateTime m_Date_Debut_Exercice = DateTime.Today;
        private DateTime m_Date_Saisie = DateTime.Today;
        /// <summary>
        /// Heading shown above the header; ChargerDocument replaces it with the document type and
        /// number.
        /// </summary>
        private string m_titre = "Entrées en stock";

        // liste fournisseurs
        private List<Fournisseur>? m_liste_fournisseurs { get; set; }
        /// <summary>
        /// Limits each fetch made by the filtering, virtualized supplier combo to 20 rows.
        /// </summary>
        public Query query_fournisseurs = new Query().Take(20);

        private LigneAchat m_EcrSel = null;
        /// <summary>
        /// Set by the supplier combo binding or by loading a document; VerifEntete requires it. Its
        /// Fourn_id and Fourn_poste are used when saving.
        /// </summary>
        private Fournisseur m_fournisseur_sel = null;
        private string m_libelle_fourn { get; set; } = "";

        /// <summary>
        /// The input's maxlength of 4 caps the length, and VerifEntete requires at least 4
        /// characters that parse as an integer. So "0042" passes, while "42" or "12a4" are refused.
        /// </summary>
        [MaxLength(4, ErrorMessage = "Le numéro de pièce doit contenir au maximum 4 caractères.")]
        private string m_num_piece { get; set; }
     
        private bool m_showCloseIcon;
        private bool m_flag_select_cell = false;

        /// <summary>
        /// One source per request: each query creates a new one that cancels itself after
        /// Constantes.m_timeOut_requete seconds, and FermerPage cancels and disposes whichever is
        /// current.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken;

        /// <summary>
        /// Written into Fa_stock of every saved document; nothing on this page changes it.
        /// </summary>
        int m_stock = 1;
        /// <summary>
        /// Code of the chosen document type, bound to the type combo: "B" switches the duplicate
        /// check to bon_livraison and skips the invoice dialog after validation.
        /// </summary>
        string? m_type_saisie { get; set; }

        /// <summary>
        /// The three choices of the type combo; its Code field is the value bound to m_type_saisie.
        /// </summary>
        private List<TypeSaisieFG>? m_liste_type = new List<TypeSaisieFG>()
        {
            new TypeSaisieFG(){Libelle="FACTURE",Code="F"},
            new TypeSaisieFG(){Libelle="BON DE LIVRAISON",Code="B"},
            new TypeSaisieFG(){Libelle="AVOIR",Code="A"},

        };

    // controles
    public  SfDatePicker<DateTime> dt_saisie;
        /// <summary>
        /// Control references filled by AddComponentReferenceCapture during rendering; they are
        /// null until the first render, which is why the focus calls only start from
        /// OnAfterRenderAsync.
        /// </summary>
        SfComboBox<string, TypeSaisieFG> combo_type;
        SfComboBox<Fournisseur, Fournisseur> combo_fourn;
        private InputText text_fourn;
        private InputText text_piece;
        private InputText text_ht;
        private InputText text_tva;
        private SfGrid<LigneAchat> m_grid_ecritures { get; set; }
        /// <summary>
        /// Disables the header text inputs; the combos and the picker are switched through their
        /// Enabled property instead.
        /// </summary>
        bool m_disable_entete = false;
        /// <summary>
        /// Chooses between the entry menus and the read-only menus, and controls whether the grid
        /// allows editing and deleting.
        /// </summary>
        bool m_saisie = true;
        /// <summary>
        /// Raised by TraiterColonneToucheEntree and cleared by OnCellEdit. While it is set,
        /// CellSelectHandler ignores selections so they don't override the cell the code is
        /// opening.
        /// </summary>
        private bool m_traiter_colonne_en_cours = false;
        /// <summary>
        /// Documents of types F and B not yet validated; the pending-documents menu only appears
        /// when one of these lists has items.
        /// </summary>
        private List<Facture_achat>? Liste_facs_attente { get; set; }
        private List<Facture_achat>? Liste_bls_attente { get; set; }
        private bool m_fac_attente = false;
        private bool m_bl_attente = false;
        /// <summary>
        /// Read-only guard: entry handlers return at once when it is set, while ContrePasser and
        /// ChangerFourn require it.
        /// </summary>
        private bool m_visu_seul = false;

        bool m_isloading = false;
        /// <summary>
        /// Its setter re-renders at once, so the loading overlay appears and disappears without
        /// waiting for the next render.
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
        /// Subscribes to navigation before loading. ChargerPage returns void, so this method goes
        /// on without waiting for the data; the loading overlay and ChargerPage's own final
        /// re-render cover that gap.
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Only on the first render, once the control references exist: sizes the grid container,
        /// waits half a second, then puts focus in the supplier combo.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
                {
                    return;
                }
                else
                {
                    await ResizeGrid();
                    await Task.Delay(500);
                    await combo_fourn.FocusAsync();
                    
                }

               
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }


        }

        /// <summary>
        /// Any navigation away runs the same cleanup as Dispose.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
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
        /// Runs the cleanup in FermerPage.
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
        /// Unsubscribes from navigation, so later navigations don't run this again, then cancels
        /// the current request.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;

                // On annule la dernière requête
                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancels only when no cancellation is under way yet. An
                        // ObjectDisposedException from a source that was already disposed is
                        // swallowed, so disposal and clearing still happen.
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

                    }
                    m_cancellationToken.Dispose();
                    // Cleared so a second call to FermerPage finds nothing to cancel.
                    m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Loads everything the page needs. For "?id=12&amp;type=B" it sets m_doc_id to 12 and
        /// m_type_doc to "B"; a non-numeric id makes Convert.ToInt32 throw, and the catch shows the
        /// error. It then fills the caches, and finally either loads a read-only document or
        /// prepares entry mode. The finally always removes the overlay.
        /// </summary>
        private async void ChargerPage()
        {
            try
            {
                m_isLoading = true;

                Uri uri = new Uri(NavigationManager.Uri);
                Dictionary<string, Microsoft.Extensions.Primitives.StringValues> parameters = QueryHelpers.ParseQuery(uri.Query);

                string idValue = parameters.TryGetValue("id", out var id) ? id.ToString() : string.Empty;

                if (!string.IsNullOrEmpty(idValue))
                {
                    m_doc_id = Convert.ToInt32(idValue);
                }

                string typeValue = parameters.TryGetValue("type", out var type_doc) ? type_doc.ToString() : string.Empty;

                if (!string.IsNullOrEmpty(typeValue))
                {
                    m_type_doc = typeValue;
                }

                // On annule la dernière requête
                m_cancellationToken = new CancellationTokenSource();
                // Every query below shares this source, so they all fall under one timeout.
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                m_liste_fournisseurs = await Fournisseur.RecupererFournisseursStatic(false, false, DataService, DialogService, m_cancellationToken.Token);
                // Keeps suppliers whose Fourn_actif is null or anything other than exactly "N";
                // the comparison is case-sensitive.
                m_liste_fournisseurs = m_liste_fournisseurs.Where(x => x.Fourn_actif == null || x.Fourn_actif != "N").ToList();
                // Fills Tva.Liste_tva_static, which TraiterColonneToucheEntree uses to turn HT
                // into TTC and back.
                await Tva.RecupererTvaStatic(false, DataService, DialogService);
                // Fills the article cache that ChercherArticle searches by reference.
                await Article._RecupererArticlesStatic(false, true, true, 0, false, DataService, DialogService, m_cancellationToken.Token);

                // Either parameter makes the page read-only: the header is locked, the menus
                // switch and the entry handlers stop.
                if (m_num_fac > 0 || m_doc_id > 0)
                {
                    // on affiche un doc de la tramsaction existante donc désactivation de l'entête
                    m_disable_entete = true;
                    m_saisie = false;
                    m_visu_seul = true;

                    await ChargerDocument();
                }

                // Entry mode only: reads the fiscal-year start and the documents of each type
                // awaiting validation for the pending menu. ChargerPage discards the date
                // RecupDebutExercice returns.
                if (!m_visu_seul)
                {
                    await RecupDebutExercice();
                    Liste_facs_attente = await Facture_achat.RecupererDocsNonValides("F", DataService, DialogService);
                    Liste_bls_attente = await Facture_achat.RecupererDocsNonValides("B", DataService, DialogService);
                    
                }
                else
                {
                    // affichage d'un document en saisie
                    dt_saisie.Enabled = false;
                    // The Syncfusion controls have no binding to m_disable_entete, so they are
                    // switched off here through their references, which the awaits above leave
                    // time to be captured.
                    combo_type.Enabled = false;
                    combo_fourn.Enabled = false;

                }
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
        /// Calls the browser function adjustGridContainerHeight, then re-renders; the grid is sized
        /// at 100% of that container.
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
        /// Reads the start date of each fiscal year with no closing date and keeps the first. If no
        /// row comes back, FirstOrDefault yields DateTime.MinValue, and that value is both stored
        /// and returned.
        /// </summary>
        private async Task<DateTime> RecupDebutExercice()
        {
            DateTime date = DateTime.Today;

            try
            {
                // ON RECUPERE LA DATE DE DEBUT DE L'EXERCICE EN COURS
                string rqt = "SELECT ec_debut from exercice_comptable where ec_cloture is null";

                // On annule la dernière requête
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                var Result = await DataService.QueryAsync<DateTime>(rqt, m_cancellationToken.Token);

                if (Result != null)
                {
                    List<DateTime> result = Result.ToList();
                    date = result.FirstOrDefault().Date;
                    m_Date_Debut_Exercice = date;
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

            return date;
        }
       
        private async Task AjouterLigne()
        {
            try
            {
                if (m_visu_seul)
                {
                    return;
                }

                int max_ligne = 1;

                if (m_lignes == null)
                {
                    m_lignes = new List<LigneAchat>();
                }

                if (m_lignes.Count > 0)
                {
                    max_ligne = m_lignes.Select(x => x.Num_ligne).Max() + 1;
                }

                //calcul des soldes

                await CalculerSoldes();

                bool verif_ok = false;
                verif_ok = await VerifLignes(false);
                if (verif_ok)
                {

                    // rajout de ligne suplémentaires uniquement si l'article de la lignes avant a bien été renseigné.
                    if (m_lignes.Count == 0 || m_lignes.Where(x => x.Num_ligne == m_lignes.Select(a => a.Num_ligne).Max()).First().Article != null)
                    {
                        LigneAchat nouveauLigne = new LigneAchat
                        {
                            Num_ligne = max_ligne,
                        };

                        m_lignes.Add(nouveauLigne);

                        // Rafraîchissez les données de la grille en invoquant StateHasChanged
                        StateHasChanged();

                        // Refreshes the grid so it sees the item added to m_lignes before the code
                        // opens its cell.
                        await m_grid_ecritures.Refresh();
                    }

                    // Opens the Reference cell of the last displayed row, where the added or
                    // reused blank line is expected.
                    await m_grid_ecritures.EditCellAsync(m_lignes.Count() - 1, "Reference");
                }


            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

        }

        /// <summary>
        /// Starts line entry from the header: VerifEntete(false) checks it without comparing
        /// totals, then focus leaves the date picker and AjouterLigne opens the first line.
        /// </summary>
        private async Task DebuterSaisie()
        {
            try
            {
                if (m_visu_seul)
                {
                    return;
                }

                bool verif_ok = false;
                verif_ok = await VerifEntete(false);

               

                if (verif_ok)
                {
                    await dt_saisie.FocusOutAsync();
                    await AjouterLigne();

                }
              
            }
            catch (Exception ex1)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex1.ToString(), false, true, false);
            }
            finally
            {
                StateHasChanged();
            }

        }
        
        /// <summary>
        /// Checks the header in order and stops at the first failure, each one showing a message
        /// and usually refocusing the faulty control. The order is date, HT, TVA, piece number,
        /// supplier, type, possible duplicate, then, only when avantValidation is set, typed totals
        /// against computed totals.
        /// </summary>
        private async Task<bool> VerifEntete(bool avantValidation)
        {
            string st_err = "";
            
            try
            {
                bool _err = false;

                // The date rule lives in VerificationComptable.VerifierDate; a refusal ends the
                // check with no further message here.
                if (!await VerificationComptable.VerifierDate(m_Date_Saisie, DataService, DialogService))
                { return false; }

            
                // A decimal comma is turned into a point and parsed with the invariant culture, so
                // "125,40" and "125.40" both give 125.40. A null text makes Replace throw, and the
                // catch reports it and returns false.
                string convert_ht = m_st_total_ht_saisie.Replace(',', '.');
                if (!decimal.TryParse(convert_ht, NumberStyles.Any, CultureInfo.InvariantCulture, out ht_saisie))
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", "Impossible de récupérer le montant ht renseigné en tant que nombre décimal.", false, true, false);
                    return false;
                }

                string convert_tva = m_st_total_tva_saisie.Replace(',', '.');
                if (!decimal.TryParse(convert_tva, NumberStyles.Any, CultureInfo.InvariantCulture, out tva_saisie))
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", "Impossible de récupérer le montant tva renseigné en tant que nombre décimal.", false, true, false);
                    return false;
                }

                // The piece number must have at least 4 characters once trimmed and must parse as
                // an int; the input's maxlength stops it going past 4.
                if (m_num_piece == null || m_num_piece.Trim().Length < 4)
                {
                    await MessageService.AfficherMessage("Erreur numéro de piece", "Vous devez saisir un numéro de pièce de 4 chiffres !");
                    await text_piece.Element.Value.FocusAsync();
                    return false;
                }
                else
                {
                    int test_ref = 0;
                    if (!int.TryParse(m_num_piece, out test_ref))
                    {
                        await MessageService.AfficherMessage("Erreur numéro de piece", "Vous devez saisir un numéro de pièce de 4 chiffres !");
                        await text_piece.Element.Value.FocusAsync();
                        return false;
                    }
                   
                }

                if (m_fournisseur_sel == null)
                {
                    await MessageService.AfficherMessage("Erreur fournisseur", "Vous devez sélectionner un fournisseur !");
                    await combo_fourn.FocusAsync();
                    return false;
                }

                if (m_type_saisie == null)
                {
                    await MessageService.AfficherMessage("Erreur choix type saisie", "Vous devez selectionner Facture , Bon de livraison ou Avoir !");
                    await combo_type.FocusAsync();
                    return false;
                }

                //vérification de doublonss

                string sql = @" select * from facture_achat where fa_date_facture=@date and fa_total_ht=@ht and fa_id<>@id ";

                if (m_type_saisie == "B")
                {
                    sql = @" select * from bon_livraison where bl_date_bon=@date and bl_total_ht=@ht  and bl_id<>@id";
                }

                var Result_Counta =  DataService.QueryDataTableAsync(sql, new
                {
                    date = m_Date_Saisie,
                    ht = ht_saisie,
                    id = Fac.Fa_id 
                });

                // Reads the query's row count; any row asks the user, who can either continue or
                // stop the check.
                if (Result_Counta != null && Result_Counta.Result.Rows.Count > 0)
                {
                    if (! await MessageService.PoserQuestionOuiNon("Doublon potentiel", "Une facture ou un bon de livraison avec la même date et le même montant a déjà été enregistré....\nVoulez vous continuer ?", "Oui", "Non"))
                    {
                        return false;
                    }
                }

                // Recomputes the line totals just before comparing them with the typed ones.
                await CalculerSoldes();

                if (avantValidation)
                {
                    if (ht_saisie != m_total_ht_calc)
                    {
                        st_err += "\nLe montant HT saisi est différent du montant calculé ... Enregistrement annulé ";
                        _err = true;
                    }
                    else if (tva_saisie != m_total_tva_calc)
                    {
                        st_err += "\nLe montant de TVA saisi est différent du montant calculé ... Enregistrement annulé ";
                        _err = true;
                    }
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
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", st_err + "\n" + ex.ToString(), false, true, false);
                return false;
            }

        }

        /// <summary>
        /// Saves the header and lines. valider controls whether the totals must match the lines,
        /// whether the invoice dialog follows and whether the page resets or closes afterwards;
        /// message asks for a success message even without validation. The Enregistrer chip passes
        /// (false, true), while F1 and an empty Reference line pass (true, true).
        /// </summary>
        private async Task<bool> Enregistrer(bool valider, bool message)
        {
            try
            {
                if (m_visu_seul)
                {
                    return false;
                }

                if (UtilisateurService.utilisateur == null)
                {
                    // Ajouter une alerte.
                    Snackbar.Add("Aucun utilisateur n'a été trouvé. Merci de vous connecter.", Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }

                if (m_lignes == null || m_lignes.Count <= 0)
                {
                    // Ajouter une alerte.
                    Snackbar.Add("Aucune ligne n'est à enregistrer", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }

                // The amount is the typed HT plus TVA in French currency format: 100 and 20 show
                // as "120,00 €".
                string st_msg = "Etes-vous sur de vouloir enregistrer ces écritures au " + m_Date_Saisie.ToShortDateString() + "\npour le fournisseur : " + m_libelle_fourn + " pour un montant total de " + (ht_saisie + tva_saisie).ToString("C2", new CultureInfo("fr-FR")) + " ?"; ;
               
                bool resultat = await MessageService.PoserQuestionOuiNon("ENREGISTREMENT", st_msg, "Oui", "Non");
                if (!resultat)
                {
                    Snackbar.Add("Vous avez annulé l'enregistrement.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }

                // The checks only run after the user confirms; either failure stops the save with
                // its own message.
                bool verif_ok = await VerifEntete(valider);
                if (!verif_ok)
                {  return false; }

                verif_ok = await VerifLignes(valider);
                if (!verif_ok)
                { return false; }



                // Copies the header onto Fac. Fa_util falls back to 0 when the user has no site
                // id, and Lignes is the same list the grid displays.
                Fac.Fa_ref_fac = m_num_piece;
                Fac.Fa_doc = m_type_saisie;
                Fac.Fa_date_facture = m_Date_Saisie;
                Fac.Fa_date_saisie = DateTime.Now;
                Fac.Fa_util = UtilisateurService.utilisateur.util_site_id.HasValue ? UtilisateurService.utilisateur.util_site_id.Value : 0;
                Fac.Fa_total_ht = ht_saisie;
                Fac.Fa_total_tva = tva_saisie;
                Fac.Fa_stock = m_stock;
                Fac.Fa_fournisseur = m_fournisseur_sel.Fourn_id;
                Fac.Fourn = m_fournisseur_sel;
                Fac.Lignes = m_lignes;

                // On annule la dernière requête
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                // Facture_achat.Enregistrer returns ok plus the document id and the registration
                // number, which are written back on Fac so the duplicate check and the dialog
                // below use them.
                var resultat_fac = await Fac.Enregistrer( valider, DataService, DialogService, m_cancellationToken.Token);

                if (resultat_fac.ok)
                {
                    Fac.Fa_id = resultat_fac.ref_doc;
                    Fac.Fa_enregistrement = resultat_fac.num_doc_fac;

                    // The non-short-circuit | gives the same result as || here, since both
                    // operands are plain bools.
                    if (message | valider)
                    {
                        await MessageService.AfficherMessage("", "Enregistrement effectué avec succès");
                    }

                    // A validated invoice or credit note opens DialogConfFacture with its number,
                    // the "AC" type, the supplier label, the supplier's account field, the total,
                    // the reference and the date. The page waits until the dialog closes.
                    if (valider && Fac.Fa_doc != "B")
                    {
                        // impression facture ou contrepassé

                        var dialog = await DialogService.ShowAsync<DialogConfFacture>("Enregistrement facture", new DialogParameters
                        {
                            { "m_num_fac", Fac.Fa_enregistrement},
                            {"m_type_fac","AC" }, // achat
                            { "m_libelle", m_libelle_fourn},
                            { "m_poste_tiers", m_fournisseur_sel.Fourn_poste},
                            { "m_montant", ht_saisie+tva_saisie},
                            { "m_ref_fac", Fac.Fa_ref_fac},
                            { "m_date_fac", Fac.Fa_date_facture},
                        }, new DialogOptions { BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.ExtraLarge });

                        string result = await dialog.GetReturnValueAsync<string>();

                    }

                    // After validation the article cache is refreshed (first argument true) so
                    // stock quantities include this entry. The user then chooses between resetting
                    // for another entry and closing the browser window.
                    if (valider)
                    {
                        // On annule la dernière requête
                        m_cancellationToken = new CancellationTokenSource();
                        m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                        // on recharge les articles pour prendre en compte les entrées en stock
                        await Article._RecupererArticlesStatic(true, true, true, 0, false, DataService, DialogService, m_cancellationToken.Token);

                        if (await MessageService.PoserQuestionOuiNon("Continuer saisie ?", "Voulez vous effectuer d'autres saisies ?", "Oui", "Non"))
                        {
                            await RazSaisie();
                        }
                        else
                        {
                            //  Fermer la page.
                            await JSRuntime.InvokeVoidAsync("window.close");
                        }
                    }


                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                // A failure in the middle of a save may leave DataService's transaction open, so
                // it is rolled back before the error is shown.
                if (DataService.m_currentTransaction != null)
                {
                    DataService.RollbackTransaction();
                }

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }

        /// <summary>
        /// Brings the page back to an empty header for a new entry and re-enables the Syncfusion
        /// controls that are locked in read-only mode. Fac is replaced by a new empty document.
        /// </summary>
        private async Task RazSaisie()
        {
            try
            {
                // The grid's list is emptied in place rather than replaced, so the grid keeps the
                // same data source.
                m_lignes.Clear();
                Fac = new Facture_achat();
              
                m_fournisseur_sel = null;
              
                // The document type and the date are left as they were, so the next entry starts
                // with the previous type and date.
                m_num_piece = "";

                m_total_ht_calc = 0;
                m_total_tva_calc = 0;

                m_libelle_fourn = "";
                m_num_piece = "";
                ht_saisie = 0;
                tva_saisie = 0;
                m_st_total_ht_saisie = "";
                m_st_total_tva_saisie = "";
                // passage en mode saisie !!
                m_disable_entete = false;

                // déblocage en saisie de l'entete
                combo_type.Enabled = true;
                combo_fourn.Enabled = true;
                dt_saisie.Enabled = true;

                // The Syncfusion controls are re-enabled through their references because
                // m_disable_entete only reaches the text inputs.
                m_grid_ecritures.Refresh();

                // Reloads the pending lists, which may have changed with the document just saved.
                Liste_facs_attente = await Facture_achat.RecupererDocsNonValides("F", DataService, DialogService);
                Liste_bls_attente = await Facture_achat.RecupererDocsNonValides("B", DataService, DialogService);

                await combo_fourn.FocusAsync();
                StateHasChanged();
            }
            catch (Exception ex1)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex1.ToString(), false, true, false);
            }
        }
        
        /// <summary>
        /// Copies the edited values of the row the grid reports onto the list item with the same
        /// Num_ligne, so m_lignes and the totals follow grid edits. If no item matches, First
        /// throws and the catch shows it.
        /// </summary>
        private async Task AssignerDataElementListe(LigneAchat data)
        {
            try
            {
                LigneAchat ligne = m_lignes.Where(x => x.Num_ligne == data.Num_ligne).First();

                ligne.Article  = data.Article;
                ligne.Reference= data.Reference;
                ligne.Libelle = data.Libelle;
                ligne.Qte = data.Qte;
                ligne.HT = data.HT;
                ligne.TTC = data.TTC; 
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            
        }

        /// <summary>
        /// Handles Enter in each editable cell according to its column: it finds the article,
        /// computes amounts and then reopens the next cell. Each move ends the current edit, waits
        /// 100 ms, then opens the next cell. The flag raised here makes CellSelectHandler stand
        /// aside until OnCellEdit clears it.
        /// </summary>
        private async Task TraiterColonneToucheEntree(LigneAchat ecr, int rowIndex, string nom_colonne_actuelle)
        {
            try
            {
                if (m_visu_seul)
                {
                    return;
                }

                m_traiter_colonne_en_cours = true;
                
                // POUR GERER LES TOUCHES ENTREE SUR LES CELLULES

                if (nom_colonne_actuelle == "Reference")
                {
                    // Enter on an empty Reference in a line after the first, once the lines hold a
                    // non-zero HT, means the entry is finished, so the document is saved with
                    // validation.
                    if (String.IsNullOrEmpty(ecr.Reference) && ecr.Num_ligne > 1 && m_total_ht_calc != 0)
                    {
                        await Enregistrer(true, true);
                        return;
                    }
                    else
                    {
                        // vérif référence
                        if (ecr.Reference == null)
                        {
                            await MessageService.AfficherMessage("Problème longueur référence","La référence doit faire plus de caractères...");
                           
                            return;
                        }
                        // A non-empty reference is matched against the article caches or the
                        // search dialog.
                        await ChercherArticle(ecr, rowIndex);
                    }
                }
                else
                {
                    if (nom_colonne_actuelle == "Qte")
                    {
                        if (ecr.Article == null)
                        {
                            await MessageService.AfficherMessage("Erreur", "Vous devez sélectionner un article !");
                            await m_grid_ecritures.EndEditAsync();

                            await Task.Delay(100);
                            await m_grid_ecritures.EditCellAsync(rowIndex, "Reference");
                            return;
                        }
                        else
                        {
                            // A missing or zero quantity is refused only for articles whose
                            // Art_code_gestion isn't "N".
                            if (ecr.Qte == null || ecr.Qte == 0)
                            {
                                if (ecr.Article.Art_code_gestion != "N")
                                {
                                    await MessageService.AfficherMessage("Erreur", "Vous devez saisir une quantité !");
                                    return;
                                }
                            }

                            // HT is quantity times the article's purchase price, rounded to 2
                            // places away from zero: 3 × 4.125 = 12.375 gives 12.38. TTC follows
                            // from the article's VAT record, and First throws if that VAT id is
                            // absent from the cache.
                            ecr.HT = Math.Round((decimal)ecr.Qte * (decimal)ecr.Article.Art_puaht, 2, MidpointRounding.AwayFromZero);
                            decimal? result_ttc = await Tva.CalculerTTCdepuisHT((decimal)ecr.HT, Tva.Liste_tva_static.Where(x => x.Tva_id == ecr.Article.Art_tva).First(), DialogService);

                            if (result_ttc != null)
                            {
                                ecr.TTC = (decimal)result_ttc;
                                
                            }

                            await m_grid_ecritures.EndEditAsync();

                            await Task.Delay(100);
                            await m_grid_ecritures.EditCellAsync(rowIndex, "HT");
                        }


                    }
                    else
                    {
                        // Ctva isn't editable in the column settings; this branch only sends focus
                        // on to HT.
                        if (nom_colonne_actuelle == "Ctva")
                        {

                            await m_grid_ecritures.EndEditAsync();

                            await Task.Delay(100);
                            await m_grid_ecritures.EditCellAsync(rowIndex, "HT");

                        }
                        else
                        {
                            if (nom_colonne_actuelle == "HT")
                            {
                                if (ecr.Article == null)
                                {
                                    await MessageService.AfficherMessage("Erreur", "Vous devez sélectionner un article !");
                                    await m_grid_ecritures.EndEditAsync();

                                    await Task.Delay(100);
                                    await m_grid_ecritures.EditCellAsync(rowIndex, "Reference");
                                    return;
                                }
                                else
                                {
                                    // A typed HT always replaces TTC with the value worked out
                                    // from the article's VAT rate.
                                    if (ecr.HT != null)
                                    {
                                        ecr.TTC = await Tva.CalculerTTCdepuisHT((decimal)ecr.HT, Tva.Liste_tva_static.Where(x => x.Tva_id == ecr.Article.Art_tva).First(), DialogService);
                                    }
                                
                                    await m_grid_ecritures.EndEditAsync();

                                    await Task.Delay(100);
                                    await m_grid_ecritures.EditCellAsync(rowIndex, "TTC");
                                }
                                
                            }
                            else
                            { 
                                if (nom_colonne_actuelle == "TTC")
                                {
                                    if (ecr.Article == null)
                                    {
                                        await MessageService.AfficherMessage("Erreur", "Vous devez sélectionner un article !");
                                        await m_grid_ecritures.EditCellAsync(rowIndex, "Reference");
                                        return;

                                    }

                                    // Working backwards from TTC only fills HT when HT is empty,
                                    // so an HT already typed is kept.
                                    if (ecr.TTC != null)
                                    {
                                        if (ecr.HT == null)
                                        {
                                            ecr.HT = await Tva.CalculerHTdepuisTTC((decimal)ecr.TTC, Tva.Liste_tva_static.Where(x => x.Tva_id == ecr.Article.Art_tva).First(), DialogService);
                                        }
                                    }

                                    // A filled TTC ends the line: once VerifLignes accepts every
                                    // line, AjouterLigne opens the next one, and it checks the
                                    // lines again itself.
                                    if (ecr.TTC != null)
                                    {
                                        bool verif_ok = await VerifLignes(false);
                                        if (verif_ok)
                                        {
                                            await AjouterLigne();
                                        }

                                    }

                                }
                            }
                        }
                    }
                    
                }   
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally
            { StateHasChanged(); }
        }

        /// <summary>
        /// Resolves the typed reference to an article. An exact match in
        /// Ref_article.Liste_ref_articles_static is tried first, and a match that points to a
        /// missing or deactivated article (Art_actif "n" in any case) is dropped with a message.
        /// Failing that, the search dialog opens with the text pre-filled. Closing the dialog
        /// without a choice leaves the line untouched.
        /// </summary>
        private async Task ChercherArticle(LigneAchat ecr, int rowIndex)
        {
            try
            {

                Article? art_rech = null;

                // On cherche la référence dans la liste des articles / refarticles
                Ref_article? refart = Ref_article.Liste_ref_articles_static.Where(x => x.Ra_ref == ecr.Reference).FirstOrDefault();
                if (refart != null)
                {
                    // l'article est un article spécial dont on connait la référence.

                    art_rech = Article.Liste_articles_static.Where(x => x.Art_id == refart.Ra_art).FirstOrDefault();

                    if (art_rech == null || art_rech.Art_actif.ToLower() == "n")
                    {
                        await MessageService.AfficherMessage("Article désactivé", "La référence " + ecr.Reference + " fait appel à un article désactivé");
                        art_rech = null;
                    }
                }

                // Si l'article est null on ouvre la dialog de recherche
                if (art_rech == null)
                {
                    // The search dialog gets the reference as its starting text, with
                    // m_forcer_selection false, m_vente false and m_stock true.
                    var dialog2 = await DialogService.ShowAsync<DialogRechercheArticles>("Recherche article", new DialogParameters
                    {
                        { "m_searchString", ecr.Reference},
                        { "m_forcer_selection", false},
                        { "m_vente", false},
                        { "m_stock",true}

                    }, new DialogOptions { BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.Medium });

                    art_rech = await dialog2.GetReturnValueAsync<Article>();

                }

                // on vient de trouver un article
                if (art_rech != null)
                {
                    ecr.Article = art_rech;

                    // On met à jour l'interface
                    await m_grid_ecritures.EndEditAsync();
                    await m_grid_ecritures.UpdateCellAsync(rowIndex, "Reference", ecr.Article.Reference);
                    await m_grid_ecritures.UpdateCellAsync(rowIndex, "Libelle", ecr.Article.Libelle_complet);
                    await m_grid_ecritures.UpdateCellAsync(rowIndex, "Stock", ecr.Article.Stock_global);
                    await m_grid_ecritures.UpdateCellAsync(rowIndex, "Puvttc", ecr.Article.Art_puvttc);

                      
                    await m_grid_ecritures.UpdateCellAsync(rowIndex, "Ctva", ecr.Article.Art_tva);

                    // Articles coded "N" go straight to HT; others get a quantity of 1, written to
                    // both the line and the grid, and the Qte cell is opened.
                    if (ecr.Article.Art_code_gestion == "N")
                    {
                        // l'article sélectionné n'est pas géré en stock on donne la priorité à la saisie du HT
                        await m_grid_ecritures.EditCellAsync(rowIndex, "HT");
                    }
                    else
                    {
                        ecr.Qte = 1;
                        await m_grid_ecritures.UpdateCellAsync(rowIndex, "Qte", 1);
                        await m_grid_ecritures.EditCellAsync(rowIndex, "Qte");
                    }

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
        /// Sums HT and TTC over all lines and gives TVA as their difference. Sum on nullable
        /// decimals skips nulls and returns 0 for an empty list, so Value always has a number.
        /// Lines with HT 100/TTC 120 and HT 50/TTC 55 give HT 150, TTC 175 and TVA 25.
        /// </summary>
        private async Task CalculerSoldes()
        {
            try
            {
                m_total_ht_calc = m_lignes.Select(x => x.HT).Sum().Value;
                decimal m_total_ttc = m_lignes.Select(x => x.TTC).Sum().Value;
                m_total_tva_calc = m_total_ttc - m_total_ht_calc;

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            finally { StateHasChanged(); }
        }

        /// <summary>
        /// Checks every line, gathers every problem into one message and refreshes the totals
        /// before answering. The accounting date must pass first. Negative amounts are allowed
        /// because the comparison uses absolute values: HT -10 with TTC -12 passes.
        /// </summary>
        private async Task<bool> VerifLignes(bool avantValidation)
        {
            string st_err = "";

            try
            {
                bool _err = false;

                if (!await VerificationComptable.VerifierDate(m_Date_Saisie, DataService, DialogService))
                { return false; }

                // verif des lignes

                foreach (LigneAchat ecr in m_lignes)
                {
                    // The last line of several, with neither article nor TTC, is the blank line
                    // AjouterLigne leaves open, so it isn't reported.
                    if (ecr.Num_ligne > 1 && ecr.Num_ligne == m_lignes.Select(x => x.Num_ligne).Max() && ecr.Article == null && ecr.TTC == null)
                    {
                        // pas d'erreur car on demandait jusque là à l'utilisateur de saisir une nouvelle ligne...Gestion du bug.

                    }
                    else
                    {
                        if (ecr.Article == null)
                        {
                            st_err += "\nArticle non sélectionné :  ligne: "+ecr.Num_ligne.ToString();
                            _err = true;
                        }

                        if (ecr.HT == null || ecr.HT==0)
                        {
                            st_err += "\nMontant ht nul :  ligne: " + ecr.Num_ligne.ToString();
                            _err = true;
                        }

                        if (ecr.TTC == null)
                        {
                            st_err += "\nMontant ttc nul :  ligne: " + ecr.Num_ligne.ToString();
                            _err = true;
                        }

                        // TTC must be at least HT in absolute value, and neither may be 0: HT 50
                        // with TTC 45 is refused.
                        if (ecr.TTC!=null && ecr.HT!=null)
                        {
                            if (Math.Abs((decimal)ecr.TTC) < Math.Abs((decimal)ecr.HT))
                            {
                                st_err += "\nMontant TTC inférieur au HT :  ligne: " + ecr.Num_ligne.ToString();
                                _err = true;
                            }

                            if (Math.Abs((decimal)ecr.TTC) == 0 || Math.Abs((decimal)ecr.HT) == 0)
                            {
                                st_err += "\nMontant TTC ou HT  égal à 0  ligne: " + ecr.Num_ligne.ToString();
                                _err = true;
                            }
                        }


                    }

                }

                await CalculerSoldes();

                if (_err)
                {
                    await MessageService.AfficherMessage("ERREURS DETECTEES", st_err);
                    return false;
                }
                else
                {

                    return true;
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", st_err + "\n" + ex.ToString(), false, true, false);
                return false;
            }

        }

        private async void SupprimerEcritureSeletionnee()
        {
        }

        private async void OnActionBegin(ActionEventArgs<LigneAchat> args)
        {
        }

        private async void OnBeginEdit(BeginEditArgs<LigneAchat> args)
        {
        }
       
        /// <summary>
        /// Runs when the grid opens a cell. It passes the column name to the browser function
        /// select, and in its finally clears the flag raised by TraiterColonneToucheEntree, so
        /// CellSelectHandler acts on selections again.
        /// </summary>
        private async void OnCellEdit(CellEditArgs<LigneAchat> args)
        {
            try
            {
                int rowIndex = await m_grid_ecritures.GetRowIndexByPrimaryKeyAsync(args.Data.Num_ligne);
                await JSRuntime.InvokeVoidAsync("select", args.ColumnName);

            }
            catch (Exception ex1)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex1.ToString(), false, true, false);
            }
            finally
            {
                m_traiter_colonne_en_cours = false;
            }
        }

        /// <summary>
        /// Runs when the grid saves a cell. It offers to update the article's purchase price,
        /// copies the row into m_lignes and recomputes the totals. m_selection_en_cours stops a
        /// nested call while the price question is open.
        /// </summary>
        private async Task CellSavedHandler(CellSavedArgs<LigneAchat> args)
        {
            try
            {
                if (m_selection_en_cours)
                {
                    return;
                }

                m_selection_en_cours = true;

                int rowIndex = await m_grid_ecritures.GetRowIndexByPrimaryKeyAsync(args.RowData.Num_ligne);

                
                if (args.ColumnName == "HT" )
                {
                    if (args.RowData.Article != null && args.RowData.Article.Art_code_gestion != "N")
                    {
                        if (args.RowData.HT != null)
                        {
                            // The unit price is worked out as HT / Qte to 4 places: 12.50 / 3
                            // gives 4.1667. It is compared with Art_puaht, and only a gap above
                            // 0.01 asks to update the article. A zero or empty quantity makes this
                            // step throw, and the catch reports it.
                            decimal puahtcalc = Math.Round((decimal)args.Data.HT / (decimal)args.Data.Qte, 4, MidpointRounding.AwayFromZero);

                            decimal diff = Math.Abs(puahtcalc - (decimal)args.Data.Article.Art_puaht);
                            if (diff > 0.01m)
                            {

                                bool resultat = await MessageService.PoserQuestionOuiNon("Modification prix d'achat", "Le prix d'achat de l'article " + args.RowData.Article.Libelle_complet + " est de " + puahtcalc.ToString() + " au lieu de " + args.RowData.Article.Art_puaht.ToString() + ".\nVoulez vous le mettre à jour dans la fiche article ?", "Oui", "Non");
                                if (resultat)
                                {
                                    await Article.MettreAJourPuaht(args.RowData.Article, puahtcalc, DataService, DialogService);
                                }
                            }
                        }
                    }
                }
                
                await AssignerDataElementListe(args.Data);
                await CalculerSoldes();
            }
            catch (Exception ex1)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex1.ToString(), false, true, false);
            }
            finally
            {
                m_selection_en_cours = false;
            }

        }
        
        private async void RowBound(RowDataBoundEventArgs<LigneAchat> args)
        {
        }
        
        private async void CustomizeCell(QueryCellInfoEventArgs<LigneAchat> args)
        {

            try
            {
                if (args == null)
                {
                    return;
                }

                LigneAchat ligne = args.Data;
                if (ligne == null)
                {
                    return;
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Reopens a document awaiting validation for further entry. When a document or lines are
        /// already in progress, the user must first agree to lose them. The chosen type ("F" or
        /// "B") decides which list the dialog shows; any other value loads nothing.
        /// </summary>
        private async Task ChoixDocAttente(string type)
        {
            try
            {
                if(Fac.Fa_id >0 || m_lignes.Count>0)
                {
                    if (!await MessageService.PoserQuestionOuiNon("Document en cours ...", " Vous êtes déjà en train de traiter un document....\nSi vous ne charger un autre , vos données non enregistrées seront perdus.... Êtes vous sûr(e) de vouloir continuer ??", "Oui", "Non"))
                    {
                        return;
                    }
                }

                Facture_achat? facture = null;

                if (type == "F")
                {
                    var dialog = await DialogService.ShowAsync<DialogRechercheFacture>("Documents en attente", new DialogParameters
                    {
                        {"m_liste_docs", Liste_facs_attente }
                    }, new DialogOptions { BackdropClick=false, CloseButton = false, MaxWidth = MaxWidth.ExtraLarge });

                    facture = await dialog.GetReturnValueAsync<Facture_achat>();
                }
                else
                { if (type == "B")
                    {
                        var dialog = await DialogService.ShowAsync<DialogRechercheFacture>("Documents en attente", new DialogParameters
                    {
                        {"m_liste_docs", Liste_bls_attente }
                    }, new DialogOptions { BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.Medium });

                        facture = await dialog.GetReturnValueAsync<Facture_achat>();
                    }


                }


                if (facture != null)
                {
                    // Copies the chosen document into the header like ChargerDocument, but the
                    // page stays editable and the header stays unlocked. The supplier must be in
                    // the cached list or First throws.
                    Fac = facture;

                    m_Date_Saisie = Fac.Fa_date_facture;
                    text_piece.Value = Fac.Fa_ref_fac;
                    m_num_piece = Fac.Fa_ref_fac;

                    m_fournisseur_sel = Fournisseur.Liste_fournisseurs_static.Where(x => x.Fourn_id == Fac.Fa_fournisseur).First();
                    m_libelle_fourn = Fac.Lib_fourn;

                    m_type_saisie = Fac.Fa_doc;


                    ht_saisie = Fac.Fa_total_ht;
                    tva_saisie = Fac.Fa_total_tva;

                    m_st_total_ht_saisie = Fac.Fa_total_ht.ToString();
                    m_st_total_tva_saisie = Fac.Fa_total_tva.ToString();

                    // The lines are read from the database for this document type and id, then
                    // AjouterLigne appends a blank line ready for more entry.
                    m_lignes = await LigneAchat.RecupererLignesDoc(m_type_saisie, Fac.Fa_id, DataService, DialogService);

                    await m_grid_ecritures.Refresh();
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
        /// Loads the document shown in read-only mode, by registration number when m_num_fac is set
        /// and otherwise by id and type. It fills the header, lines, title and computed totals;
        /// when no document comes back, the page stays empty.
        /// </summary>
        private async Task ChargerDocument()
        {
            try
            {
                Facture_achat? facture = null;

                if (m_num_fac > 0)
                {
                    facture = await Facture_achat.RecupererFacNumEnregistrement(m_num_fac, DataService, DialogService);
                }
                else
                {
                    facture = await Facture_achat.RecupererFacId(m_doc_id, m_type_doc, DataService, DialogService);
                }


                if (facture != null)
                {
                    Fac = facture;

                    m_Date_Saisie = Fac.Fa_date_facture;
                    text_piece.Value = Fac.Fa_ref_fac;
                    m_num_piece = Fac.Fa_ref_fac;

                    m_fournisseur_sel = Fournisseur.Liste_fournisseurs_static.Where(x => x.Fourn_id == Fac.Fa_fournisseur).First();
                    m_libelle_fourn = Fac.Lib_fourn;

                    m_type_saisie = Fac.Fa_doc;

                    ht_saisie = Fac.Fa_total_ht;
                    tva_saisie = Fac.Fa_total_tva;

                    m_st_total_ht_saisie = Fac.Fa_total_ht.ToString();
                    m_st_total_tva_saisie = Fac.Fa_total_tva.ToString();
                                       
                    m_lignes = await LigneAchat.RecupererLignesDoc(m_type_saisie, Fac.Fa_id, DataService, DialogService);

                    Fac.Lignes = m_lignes;

                    // Delivery notes are titled with their id, while credit notes and invoices use
                    // their registration number: "Facture 1523" for invoice number 1523.
                    if (Fac.Fa_doc == "B")
                    {
                        m_titre = "Bon de livraison " + Fac.Fa_id.ToString();
                    }
                    else
                    {
                        if (Fac.Fa_doc == "A")
                        {
                            m_titre = "Avoir " + Fac.Fa_enregistrement.ToString();
                        }
                        else
                        { m_titre = "Facture " + Fac.Fa_enregistrement.ToString(); }
                    }

                    await m_grid_ecritures.Refresh();
                    await CalculerSoldes();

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
        /// Reverses the document shown. It is only available in read-only mode and needs a
        /// signed-in user, some lines, confirmation and an accepted date. On success the article
        /// cache is refreshed to pick up the stock change, and the browser window is asked to
        /// close.
        /// </summary>
        private async Task<bool> ContrePasser()
        {
            try
            {
                if (!m_visu_seul)
                {
                    return false;
                }

                if (UtilisateurService.utilisateur == null)
                {
                    // Ajouter une alerte.
                    Snackbar.Add("Aucun utilisateur n'a été trouvé. Merci de vous connecter.", Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }

                if (m_lignes == null || m_lignes.Count <= 0)
                {
                    // Ajouter une alerte.
                    Snackbar.Add("Aucune ligne n'est à enregistrer", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }

                string st_msg = "Etes-vous sur de vouloir contre-passer cette facture au " + m_Date_Saisie.ToShortDateString() + "\npour le fournisseur : " + m_libelle_fourn + " pour un montant total de " + (ht_saisie + tva_saisie).ToString("C2", new CultureInfo("fr-FR")) + " ?"; ;

               
                bool resultat = await MessageService.PoserQuestionOuiNon("Confirmation Contre-passer", st_msg, "Oui", "Non");
                if (!resultat)
                {
                    Snackbar.Add("Vous avez annulé l'enregistrement.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }

                if (! await VerificationComptable.VerifierDate(m_Date_Saisie, DataService, DialogService))
                { 
                    return false; }
                                
                // On annule la dernière requête
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                // Facture_achat.ContrePasser does the reversal and returns whether it succeeded; a
                // false result leaves the page open with no message here.
                var resultat_fac = await Fac.ContrePasser(DataService, DialogService, m_cancellationToken.Token);

                if (resultat_fac)
                {
                    // On annule la dernière requête
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    // on recharge les articles pour prendre en compte les entrées en stock
                    await Article._RecupererArticlesStatic(true, true, true, 0, false, DataService, DialogService, m_cancellationToken.Token);

                    //  Fermer la page.
                     await JSRuntime.InvokeVoidAsync("window.close");
                
                    return true;     
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                if (DataService.m_currentTransaction != null)
                {
                    DataService.RollbackTransaction();
                }

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }

        /// <summary>
        /// Moves the document shown to another supplier. It needs read-only mode, a signed-in user,
        /// some lines and an accepted date, then a supplier picked in DialogFournisseurs and a
        /// confirmation. On success the window is asked to close, and m_fournisseur_sel is left as
        /// it was.
        /// </summary>
        private async Task<bool> ChangerFourn()
        {
            try
            {
                if (!m_visu_seul)
                {
                    return false;
                }

                if (UtilisateurService.utilisateur == null)
                {
                    // Ajouter une alerte.
                    Snackbar.Add("Aucun utilisateur n'a été trouvé. Merci de vous connecter.", Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }

                if (m_lignes == null || m_lignes.Count <= 0)
                {
                    // Ajouter une alerte.
                    Snackbar.Add("Aucune ligne n'est à enregistrer", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }


                if (!await VerificationComptable.VerifierDate(m_Date_Saisie, DataService, DialogService))
                {
                    return false;
                }

                var dialog = await DialogService.ShowAsync<DialogFournisseurs>("Choix fournisseur", new DialogOptions { BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.ExtraExtraLarge });

                Fournisseur nvo_fournisseur = await dialog.GetReturnValueAsync<Fournisseur>();
                // Closing the supplier dialog without a choice cancels the change with a message.
                if (nvo_fournisseur == null)
                {
                    await MessageService.AfficherMessage("Modification annulée","Nouveau fournisseur non sélectionné ... modification annulée... ");
                    return false;
                }

                string st_msg = "Etes-vous sur de vouloir changer le fournisseur de cette facture \npour le fournisseur : " + nvo_fournisseur.Nom_fourn + " ?"; ;

               
                bool resultat = await MessageService.PoserQuestionOuiNon("Confirmation changement fournisseur", st_msg, "Oui", "Non");
                if (!resultat)
                {
                    Snackbar.Add("Vous avez annulé l'enregistrement.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                    return false;
                }

                // On annule la dernière requête
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                var resultat_fac = await Fac.ChangerFourn(nvo_fournisseur, DataService, DialogService, m_cancellationToken.Token);

                if (resultat_fac)
                {
                  
                    //  Fermer la page.
                     await JSRuntime.InvokeVoidAsync("window.close");
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                if (DataService.m_currentTransaction != null)
                {
                    DataService.RollbackTransaction();
                }

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                return false;
            }
        }

        private async Task ExportVersCSV(Tab_EcrituresComptables tab)
        {
        }

        private async Task ExportVersExcel()
        {
        }

        /// <summary>
        /// Re-entry guard for CellSavedHandler, raised at its start and cleared in its finally.
        /// </summary>
        bool m_selection_en_cours = false;

        /// <summary>
        /// Opens the cell the user selects for editing. It reads the first selected (row, cell)
        /// pair and turns the cell index into a field name through the grid's column list. Cell 4
        /// is Qte, after Num_ligne, Reference, Libelle and Stock. It does nothing while
        /// TraiterColonneToucheEntree is moving the edit itself.
        /// </summary>
        public async Task CellSelectHandler(CellSelectEventArgs<LigneAchat> args)
        {
            try
            {
                if (m_traiter_colonne_en_cours)
                {
                    return;
                }

              

                var CurrentEditRowAndCellIndexesTuple = await m_grid_ecritures.GetSelectedRowCellIndexes();
                int CurrentEditRowIndex = CurrentEditRowAndCellIndexesTuple[0].Item1;
                int CurrentEditCellIndex = CurrentEditRowAndCellIndexesTuple[0].Item2;
                var ColumnNames = await m_grid_ecritures.GetColumnFieldNames();

                await m_grid_ecritures.EditCell(CurrentEditRowIndex, ColumnNames[CurrentEditCellIndex]);

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Builds the page by hand. Each sequence number stays tied to its own call so Blazor's
        /// diff can match nodes between renders; gaps between numbers are harmless. The layout runs
        /// top to bottom: menus, title, header inputs, computed totals, then the line grid.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(2, "Saisie achats");
            }));
            builder.CloseComponent();

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", Constantes.m_padding_normal);
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "id", "rowElement");

            // Entry mode shows the save chip and, when documents are waiting, the pending menu;
            // read-only mode shows the reversal and supplier-change chips instead.
            if (m_saisie)
            {
                // menu enregistrer
                builder.OpenComponent<MudMenu>(8);
                builder.AddAttribute(9, "ActivationEvent", MouseEvent.MouseOver);
                builder.AddAttribute(10, "AnchorOrigin", Origin.BottomCenter);
                builder.AddAttribute(11, "TransformOrigin", Origin.TopCenter);
                builder.AddAttribute(12, "Dense", true);
                builder.AddAttribute(13, "ActivatorContent", (RenderFragment)(activatorBuilder =>
                {
                    activatorBuilder.OpenComponent<MudChip<string>>(14);
                    activatorBuilder.AddAttribute(15, "Variant", (Variant?)Variant.Filled);
                    activatorBuilder.AddAttribute(16, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
                    activatorBuilder.AddAttribute(17, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
                    activatorBuilder.AddAttribute(18, "Class", "background-theme texte-color-theme");
                    // The chip saves with valider false, so the totals aren't compared with the
                    // lines and no invoice dialog or reset follows.
                    activatorBuilder.AddAttribute(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Enregistrer(false, true)));
                    activatorBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(chipBuilder =>
                    {
                        chipBuilder.AddContent(21, "Enregistrer");
                    }));
                    activatorBuilder.CloseComponent();
                }));
                builder.CloseComponent();

                // menu des documents en attente
                if ((Liste_facs_attente != null && Liste_facs_attente.Count > 0) || (Liste_bls_attente != null && Liste_bls_attente.Count > 0))
                {
                    builder.OpenComponent<MudMenu>(22);
                    builder.AddAttribute(23, "ActivationEvent", MouseEvent.MouseOver);
                    builder.AddAttribute(24, "AnchorOrigin", Origin.BottomCenter);
                    builder.AddAttribute(25, "TransformOrigin", Origin.TopCenter);
                    builder.AddAttribute(26, "Dense", true);
                    builder.AddAttribute(27, "ActivatorContent", (RenderFragment)(activatorBuilder =>
                    {
                        activatorBuilder.OpenComponent<MudChip<string>>(28);
                        activatorBuilder.AddAttribute(29, "Icon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M7,3H4v3H2V1h5V3z M22,6V1h-5v2h3v3H22z M7,21H4v-3H2v5h5V21z M20,18v3h-3v2h5v-5H20z M19,18c0,1.1-0.9,2-2,2H7 c-1.1,0-2-0.9-2-2V6c0-1.1,0.9-2,2-2h10c1.1,0,2,0.9,2,2V18z M15,8H9v2h6V8z M15,11H9v2h6V11z M15,14H9v2h6V14z\"/>");
                        activatorBuilder.AddAttribute(30, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
                        activatorBuilder.AddAttribute(31, "Class", "background-theme texte-color-theme");
                        activatorBuilder.AddAttribute(32, "ChildContent", (RenderFragment)(chipBuilder =>
                        {
                            chipBuilder.AddContent(33, "Documents en attente de validation");
                        }));
                        activatorBuilder.CloseComponent();
                    }));
                    builder.AddAttribute(34, "ChildContent", (RenderFragment)(menuBuilder =>
                    {
                        if (Liste_facs_attente != null && Liste_facs_attente.Count > 0)
                        {
                            menuBuilder.OpenComponent<MudMenuItem>(35);
                            menuBuilder.AddAttribute(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChoixDocAttente("F")));
                            menuBuilder.AddAttribute(37, "ChildContent", (RenderFragment)(itemBuilder =>
                            {
                                itemBuilder.AddContent(38, "Factures");
                            }));
                            menuBuilder.CloseComponent();
                        }

                        if (Liste_bls_attente != null && Liste_bls_attente.Count > 0)
                        {
                            menuBuilder.OpenComponent<MudMenuItem>(39);
                            menuBuilder.AddAttribute(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChoixDocAttente("B")));
                            menuBuilder.AddAttribute(41, "ChildContent", (RenderFragment)(itemBuilder =>
                            {
                                itemBuilder.AddContent(42, "Bons de livraison");
                            }));
                            menuBuilder.CloseComponent();
                        }
                    }));
                    builder.CloseComponent();
                }
            }
            else
            {
                // menu contre-passer
                builder.OpenComponent<MudMenu>(43);
                builder.AddAttribute(44, "ActivationEvent", MouseEvent.MouseOver);
                builder.AddAttribute(45, "AnchorOrigin", Origin.BottomCenter);
                builder.AddAttribute(46, "TransformOrigin", Origin.TopCenter);
                builder.AddAttribute(47, "Dense", true);
                builder.AddAttribute(48, "ActivatorContent", (RenderFragment)(activatorBuilder =>
                {
                    activatorBuilder.OpenComponent<MudChip<string>>(49);
                    activatorBuilder.AddAttribute(50, "Variant", (Variant?)Variant.Filled);
                    activatorBuilder.AddAttribute(51, "Icon", "<g><rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\"/></g><g><g><g><path d=\"M9.01,14H2v2h7.01v3L13,15l-3.99-4V14z M14.99,13v-3H22V8h-7.01V5L11,9L14.99,13z\"/></g></g></g>");
                    activatorBuilder.AddAttribute(52, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
                    activatorBuilder.AddAttribute(53, "Class", "background-theme texte-color-theme");
                    activatorBuilder.AddAttribute(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ContrePasser()));
                    activatorBuilder.AddAttribute(55, "ChildContent", (RenderFragment)(chipBuilder =>
                    {
                        chipBuilder.AddContent(56, "Contre-passer");
                    }));
                    activatorBuilder.CloseComponent();
                }));
                builder.CloseComponent();

                // menu changement de fournisseur
                builder.OpenComponent<MudMenu>(58);
                builder.AddAttribute(59, "ActivationEvent", MouseEvent.MouseOver);
                builder.AddAttribute(60, "AnchorOrigin", Origin.BottomCenter);
                builder.AddAttribute(61, "TransformOrigin", Origin.TopCenter);
                builder.AddAttribute(62, "Dense", true);
                builder.AddAttribute(63, "ActivatorContent", (RenderFragment)(activatorBuilder =>
                {
                    activatorBuilder.OpenComponent<MudChip<string>>(64);
                    activatorBuilder.AddAttribute(65, "Variant", (Variant?)Variant.Filled);
                    activatorBuilder.AddAttribute(66, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>");
                    activatorBuilder.AddAttribute(67, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
                    activatorBuilder.AddAttribute(68, "Class", "background-theme texte-color-theme");
                    activatorBuilder.AddAttribute(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangerFourn()));
                    activatorBuilder.AddAttribute(70, "ChildContent", (RenderFragment)(chipBuilder =>
                    {
                        chipBuilder.AddContent(71, "Changer de fournisseur");
                    }));
                    activatorBuilder.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.AddMarkupContent(72, "<div class=\"separator\"></div>");

            // titre
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "container-bralezo");
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "row");
            builder.AddMarkupContent(77, "<div class=\"col-4\"><label></label></div>");
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "col-4");
            builder.OpenElement(80, "p");
            builder.AddAttribute(81, "class", "fw-bold text-center");
            builder.AddContent(82, m_titre);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(83, "<div class=\"col-4\"></div>");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(84, "<div class=\"separator\"></div>");

            // entête
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "container-bralezo");
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "row");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "col");

            builder.OpenElement(91, "label");
            builder.AddMarkupContent(92, "Fournisseur : ");
            // Supplier combo with filtering and virtualization over the active suppliers. It shows
            // Nom_fourn, keys on Fourn_id, and binds the whole Fournisseur object to
            // m_fournisseur_sel.
            builder.OpenComponent<SfComboBox<Fournisseur, Fournisseur>>(93);
            builder.AddAttribute(94, "Width", "400px");
            builder.AddAttribute(95, "Placeholder", "Sélectionner le fournisseur");
            builder.AddAttribute(96, "DataSource", (IEnumerable<Fournisseur>)m_liste_fournisseurs);
            builder.AddAttribute(97, "Query", query_fournisseurs);
            builder.AddAttribute(98, "PopupHeight", "400px");
            builder.AddAttribute(99, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => ComboFournKeyPressed(e)));
            builder.AddAttribute(100, "AllowFiltering", true);
            builder.AddAttribute(101, "EnableVirtualization", true);
            builder.AddAttribute(102, "Value", m_fournisseur_sel);
            builder.AddAttribute(103, "ValueChanged", EventCallback.Factory.Create<Fournisseur>(this, (Fournisseur valeur) => m_fournisseur_sel = valeur));
            builder.AddAttribute(104, "ValueExpression", (System.Linq.Expressions.Expression<Func<Fournisseur>>)(() => m_fournisseur_sel));
            builder.AddAttribute(105, "ChildContent", (RenderFragment)(comboBuilder =>
            {
                comboBuilder.OpenComponent<ComboBoxFieldSettings>(106);
                comboBuilder.AddAttribute(107, "Text", "Nom_fourn");
                comboBuilder.AddAttribute(108, "Value", "Fourn_id");
                comboBuilder.CloseComponent();
                comboBuilder.OpenComponent<ComboBoxEvents<Fournisseur, Fournisseur>>(110);
                comboBuilder.AddAttribute(111, "OnValueSelect", EventCallback.Factory.Create<SelectEventArgs<Fournisseur>>(this, OnComboBox_Fourn_ValueSelect));
                comboBuilder.CloseComponent();
            }));
            // Captures the reference used by the focus calls and by the Enabled switches in
            // ChargerPage and RazSaisie.
            builder.AddComponentReferenceCapture(112, reference => combo_fourn = (SfComboBox<Fournisseur, Fournisseur>)reference);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(114, "label");
            builder.AddAttribute(115, "class", "mr-4");
            builder.AddAttribute(116, "for", "input_lib_fourn");
            builder.AddMarkupContent(117, "Libellé fourn: ");
            // Editable supplier label, pre-filled from the selected supplier and locked in
            // read-only mode.
            builder.OpenComponent<InputText>(118);
            builder.AddAttribute(119, "id", "lib_fourn");
            builder.AddAttribute(120, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => LibFournKeyPressed(e)));
            builder.AddAttribute(121, "size", "30");
            builder.AddAttribute(122, "class", "border border-1 text-center");
            builder.AddAttribute(123, "disabled", m_disable_entete);
            builder.AddAttribute(124, "Value", m_libelle_fourn);
            builder.AddAttribute(125, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valeur) => m_libelle_fourn = valeur));
            builder.AddAttribute(126, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_libelle_fourn));
            builder.AddComponentReferenceCapture(127, reference => text_fourn = (InputText)reference);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(129, "label");
            builder.AddAttribute(130, "class", "mr-4");
            builder.AddMarkupContent(131, "Type : ");
            // Type combo: it lists the labels and binds the Code of the choice (F, B or A) to
            // m_type_saisie.
            builder.OpenComponent<SfComboBox<string, TypeSaisieFG>>(132);
            builder.AddAttribute(133, "Placeholder", "Type de saisie");
            builder.AddAttribute(134, "DataSource", (IEnumerable<TypeSaisieFG>)m_liste_type);
            builder.AddAttribute(135, "Width", "200px");
            builder.AddAttribute(136, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => ComboTypeKeyPressed(e)));
            builder.AddAttribute(137, "Value", m_type_saisie);
            builder.AddAttribute(138, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valeur) => m_type_saisie = valeur));
            builder.AddAttribute(139, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_type_saisie));
            builder.AddAttribute(140, "ChildContent", (RenderFragment)(comboBuilder =>
            {
                comboBuilder.OpenComponent<ComboBoxFieldSettings>(141);
                comboBuilder.AddAttribute(142, "Value", "Code");
                comboBuilder.AddAttribute(143, "Text", "Libelle");
                comboBuilder.CloseComponent();
                comboBuilder.OpenComponent<ComboBoxEvents<string, TypeSaisieFG>>(145);
                comboBuilder.AddAttribute(146, "OnValueSelect", EventCallback.Factory.Create<SelectEventArgs<TypeSaisieFG>>(this, OnComboBox_Type_ValueSelect));
                comboBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(147, reference => combo_type = (SfComboBox<string, TypeSaisieFG>)reference);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(148, "<div class=\"separator\"></div>");

            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "row");
            builder.OpenElement(151, "div");
            builder.AddAttribute(152, "class", "col");
            builder.AddMarkupContent(153, "<label>Date pièce :  </label>");

            // The ID "dt_fin" is the id the focus handler passes to selectElement; the mask shows
            // jour/mois/année placeholders over the dd/MM/yyyy format.
            builder.OpenComponent<SfDatePicker<DateTime>>(154);
            builder.AddAttribute(155, "ID", "dt_fin");
            builder.AddAttribute(156, "Placeholder", "Date du document");
            builder.AddAttribute(157, "Width", "160px");
            builder.AddAttribute(158, "Format", "dd/MM/yyyy");
            builder.AddAttribute(159, "EnableMask", true);
            builder.AddAttribute(160, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => DateKeyPressed(e)));
            builder.AddAttribute(161, "Value", m_Date_Saisie);
            builder.AddAttribute(162, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime valeur) => m_Date_Saisie = valeur));
            builder.AddAttribute(163, "ValueExpression", (System.Linq.Expressions.Expression<Func<DateTime>>)(() => m_Date_Saisie));
            builder.AddAttribute(164, "ChildContent", (RenderFragment)(dateBuilder =>
            {
                dateBuilder.OpenComponent<DatePickerEvents<DateTime>>(165);
                dateBuilder.AddAttribute(166, "ValueChange", EventCallback.Factory.Create<ChangedEventArgs<DateTime>>(this, ValueChangeHandler));
                dateBuilder.AddAttribute(167, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => DateTimeFocusHandler(args, "dt_fin")));
                dateBuilder.CloseComponent();
                dateBuilder.OpenComponent<DatePickerMaskPlaceholder>(169);
                dateBuilder.AddAttribute(170, "Day", "jour");
                dateBuilder.AddAttribute(171, "Month", "mois");
                dateBuilder.AddAttribute(172, "Year", "année");
                dateBuilder.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(173, reference => dt_saisie = (SfDatePicker<DateTime>)reference);
            builder.CloseComponent();

            builder.OpenElement(175, "label");
            builder.AddAttribute(176, "class", "ml-4");
            builder.AddAttribute(177, "for", "input_num_piece");
            builder.AddMarkupContent(178, "N° de pièce (4 dern. chiffres) : ");
            // Piece-number input, limited to 4 characters by the browser.
            builder.OpenComponent<InputText>(179);
            builder.AddAttribute(180, "id", "num_piece");
            builder.AddAttribute(181, "maxlength", "4");
            builder.AddAttribute(182, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => RefPieceKeyPressed(e)));
            builder.AddAttribute(183, "size", "4");
            builder.AddAttribute(184, "class", "border border-1 text-center");
            builder.AddAttribute(185, "disabled", m_disable_entete);
            builder.AddAttribute(186, "Value", m_num_piece);
            builder.AddAttribute(187, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valeur) => m_num_piece = valeur));
            builder.AddAttribute(188, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_num_piece));
            builder.AddComponentReferenceCapture(189, reference => text_piece = (InputText)reference);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(191, "label");
            builder.AddAttribute(192, "class", "ml-4");
            builder.AddAttribute(193, "for", "input_ht");
            builder.AddMarkupContent(194, "Total HT : ");
            // The HT and TVA boxes bind raw text so that VerifEntete can accept either a comma or
            // a point as the decimal separator.
            builder.OpenComponent<InputText>(195);
            builder.AddAttribute(196, "id", "ht_saisie");
            builder.AddAttribute(197, "size", "10");
            builder.AddAttribute(198, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => RefHTKeyPressed(e)));
            builder.AddAttribute(199, "class", "border border-1 text-center");
            builder.AddAttribute(200, "disabled", m_disable_entete);
            builder.AddAttribute(201, "Value", m_st_total_ht_saisie);
            builder.AddAttribute(202, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valeur) => m_st_total_ht_saisie = valeur));
            builder.AddAttribute(203, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_st_total_ht_saisie));
            builder.AddComponentReferenceCapture(204, reference => text_ht = (InputText)reference);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(206, "label");
            builder.AddAttribute(207, "class", "ml-4");
            builder.AddAttribute(208, "for", "input_tva");
            builder.AddMarkupContent(209, "Total TVA : ");
            builder.OpenComponent<InputText>(210);
            builder.AddAttribute(211, "id", "tva_saisie");
            builder.AddAttribute(212, "size", "7");
            builder.AddAttribute(213, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => RefTVAKeyPressed(e)));
            builder.AddAttribute(214, "class", "border border-1 text-center");
            builder.AddAttribute(215, "disabled", m_disable_entete);
            builder.AddAttribute(216, "Value", m_st_total_tva_saisie);
            builder.AddAttribute(217, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valeur) => m_st_total_tva_saisie = valeur));
            builder.AddAttribute(218, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => m_st_total_tva_saisie));
            builder.AddComponentReferenceCapture(219, reference => text_tva = (InputText)reference);
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(220, "<label></label>");

            // The OK button is the mouse equivalent of Enter in the TVA box, and it is hidden in
            // read-only mode.
            if (!m_visu_seul)
            {
                builder.OpenComponent<MudButton>(221);
                builder.AddAttribute(222, "Class", "btn-theme");
                builder.AddAttribute(223, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DebuterSaisie()));
                builder.AddAttribute(224, "ChildContent", (RenderFragment)(buttonBuilder =>
                {
                    buttonBuilder.OpenComponent<MudIcon>(225);
                    buttonBuilder.AddAttribute(226, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zm-8 2V5h2v6h1.17L12 13.17 9.83 11H11zm-6 7h14v2H5z\"/>");
                    buttonBuilder.CloseComponent();
                    buttonBuilder.AddMarkupContent(227, "OK");
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(228, "<div class=\"separator\"></div>");

            // totaux calculés
            builder.OpenElement(229, "div");
            builder.AddAttribute(230, "class", "container-bralezo");
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "row");
            builder.AddMarkupContent(233, "<div class=\"col-4\"><label></label></div>");
            builder.OpenElement(234, "div");
            builder.AddAttribute(235, "class", "col");
            builder.OpenElement(236, "label");
            builder.AddAttribute(237, "class", "text-center");
            builder.AddContent(238, "TOTAL HT : ");
            builder.AddContent(239, m_total_ht_calc.ToString("C2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.OpenElement(241, "label");
            builder.AddAttribute(242, "class", "mx-2 text-center");
            builder.AddContent(243, " TVA : ");
            builder.AddContent(244, m_total_tva_calc.ToString("C2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.OpenElement(246, "label");
            builder.AddAttribute(247, "class", "mx-2 text-center");
            builder.AddContent(248, " TTC : ");
            builder.AddContent(249, (m_total_ht_calc + m_total_tva_calc).ToString("C2", new CultureInfo("fr-FR")));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // grille des lignes
            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "id", "gridContainer");
            builder.AddAttribute(253, "style", "display: flex; flex-direction: column;");

            // The line grid uses m_lignes as its data source in batch edit mode; editing and
            // deleting are allowed only in entry mode, and selection is one row at a time.
            builder.OpenComponent<SfGrid<LigneAchat>>(254);
            builder.AddAttribute(255, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, onkeyup));
            builder.AddAttribute(256, "ID", "grid");
            builder.AddAttribute(257, "DataSource", (IEnumerable<LigneAchat>)m_lignes);
            builder.AddAttribute(258, "Height", "100%");
            builder.AddAttribute(259, "Width", "100%");
            builder.AddAttribute(260, "AllowSelection", true);
            builder.AddAttribute(261, "AllowSorting", true);
            builder.AddAttribute(262, "AllowResizing", true);
            builder.AddAttribute(263, "AllowFiltering", false);
            builder.AddAttribute(264, "GridLines", Syncfusion.Blazor.Grids.GridLine.Default);
            builder.AddAttribute(265, "ChildContent", (RenderFragment)(gridBuilder =>
            {
                gridBuilder.OpenComponent<GridFilterSettings>(266);
                gridBuilder.AddAttribute(267, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
                gridBuilder.CloseComponent();

                gridBuilder.OpenComponent<GridEditSettings>(269);
                gridBuilder.AddAttribute(270, "ShowConfirmDialog", false);
                gridBuilder.AddAttribute(271, "AllowEditing", m_saisie);
                gridBuilder.AddAttribute(272, "AllowDeleting", m_saisie);
                gridBuilder.AddAttribute(273, "Mode", Syncfusion.Blazor.Grids.EditMode.Batch);
                gridBuilder.CloseComponent();

                // Wires the grid events; the ones with behaviour here are OnCellEdit, CellSaved
                // and CellSelected.
                gridBuilder.OpenComponent<GridEvents<LigneAchat>>(275);
                gridBuilder.AddAttribute(276, "RowDataBound", EventCallback.Factory.Create<RowDataBoundEventArgs<LigneAchat>>(this, RowBound));
                gridBuilder.AddAttribute(277, "QueryCellInfo", EventCallback.Factory.Create<QueryCellInfoEventArgs<LigneAchat>>(this, CustomizeCell));
                gridBuilder.AddAttribute(278, "OnBeginEdit", EventCallback.Factory.Create<BeginEditArgs<LigneAchat>>(this, OnBeginEdit));
                gridBuilder.AddAttribute(279, "OnActionBegin", EventCallback.Factory.Create<ActionEventArgs<LigneAchat>>(this, OnActionBegin));
                gridBuilder.AddAttribute(280, "OnCellEdit", EventCallback.Factory.Create<CellEditArgs<LigneAchat>>(this, OnCellEdit));
                gridBuilder.AddAttribute(281, "CellSaved", EventCallback.Factory.Create<CellSavedArgs<LigneAchat>>(this, CellSavedHandler));
                gridBuilder.AddAttribute(282, "CellSelected", EventCallback.Factory.Create<CellSelectEventArgs<LigneAchat>>(this, CellSelectHandler));
                gridBuilder.CloseComponent();

                gridBuilder.OpenComponent<GridSelectionSettings>(284);
                gridBuilder.AddAttribute(285, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Row);
                gridBuilder.AddAttribute(286, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
                gridBuilder.CloseComponent();

                // In entry mode the toolbar shows the add-line and delete buttons; the add button
                // calls AjouterLigne like Enter on a finished line.
                if (m_saisie)
                {
                    gridBuilder.OpenComponent<Syncfusion.Blazor.Navigations.SfToolbar>(287);
                    gridBuilder.AddAttribute(288, "ChildContent", (RenderFragment)(toolbarBuilder =>
                    {
                        toolbarBuilder.OpenComponent<Syncfusion.Blazor.Navigations.ToolbarItems>(289);
                        toolbarBuilder.AddAttribute(290, "ChildContent", (RenderFragment)(itemsBuilder =>
                        {
                            itemsBuilder.OpenComponent<Syncfusion.Blazor.Navigations.ToolbarItem>(291);
                            itemsBuilder.AddAttribute(292, "Type", Syncfusion.Blazor.Navigations.ItemType.Input);
                            itemsBuilder.AddAttribute(293, "Template", (RenderFragment)(templateBuilder =>
                            {
                                templateBuilder.OpenElement(294, "div");
                                templateBuilder.OpenComponent<SfButton>(295);
                                templateBuilder.AddAttribute(296, "id", "addButton");
                                templateBuilder.AddAttribute(297, "class", "btn-theme");
                                templateBuilder.AddAttribute(298, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AjouterLigne));
                                templateBuilder.AddAttribute(299, "ChildContent", (RenderFragment)(buttonBuilder =>
                                {
                                    buttonBuilder.AddContent(300, "Ajouter ligne");
                                }));
                                templateBuilder.CloseComponent();
                                templateBuilder.CloseElement();
                            }));
                            itemsBuilder.CloseComponent();

                            itemsBuilder.OpenComponent<Syncfusion.Blazor.Navigations.ToolbarItem>(302);
                            itemsBuilder.AddAttribute(303, "Type", Syncfusion.Blazor.Navigations.ItemType.Input);
                            itemsBuilder.AddAttribute(304, "Template", (RenderFragment)(templateBuilder =>
                            {
                                templateBuilder.OpenElement(305, "div");
                                templateBuilder.OpenComponent<SfButton>(306);
                                templateBuilder.AddAttribute(307, "id", "delButton");
                                templateBuilder.AddAttribute(308, "class", "btn-theme");
                                templateBuilder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SupprimerEcritureSeletionnee));
                                templateBuilder.AddAttribute(310, "ChildContent", (RenderFragment)(buttonBuilder =>
                                {
                                    buttonBuilder.AddMarkupContent(311, "Supprimer l'écriture sélectionnée");
                                }));
                                templateBuilder.CloseComponent();
                                templateBuilder.CloseElement();
                            }));
                            itemsBuilder.CloseComponent();
                        }));
                        toolbarBuilder.CloseComponent();
                    }));
                    gridBuilder.CloseComponent();
                }

                gridBuilder.OpenComponent<GridColumns>(312);
                gridBuilder.AddAttribute(313, "ChildContent", (RenderFragment)(columnsBuilder =>
                {
                    columnsBuilder.OpenComponent<GridColumn>(314);
                    // Num_ligne is the primary key that GetRowIndexByPrimaryKey relies on to find
                    // a line's displayed row.
                    columnsBuilder.AddAttribute(315, "Field", "Num_ligne");
                    columnsBuilder.AddAttribute(316, "IsPrimaryKey", true);
                    columnsBuilder.AddAttribute(317, "HeaderText", "Ligne");
                    columnsBuilder.AddAttribute(318, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(319, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(320, "Visible", true);
                    columnsBuilder.AddAttribute(321, "Width", "30");
                    columnsBuilder.AddAttribute(322, "AllowEditing", false);
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(324);
                    columnsBuilder.AddAttribute(325, "Field", "Reference");
                    columnsBuilder.AddAttribute(326, "HeaderText", "Référence");
                    columnsBuilder.AddAttribute(327, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(328, "Type", Syncfusion.Blazor.Grids.ColumnType.String);
                    columnsBuilder.AddAttribute(329, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                    columnsBuilder.AddAttribute(330, "Width", "180");
                    columnsBuilder.AddAttribute(331, "Visible", true);
                    // The Reference editor writes ecr.Reference on every keystroke through
                    // oninput, so the Enter handler reads the text as typed. Each editor passes
                    // its own column name to KeyDownHandler.
                    columnsBuilder.AddAttribute(332, "EditTemplate", (RenderFragment<object>)(context => editBuilder =>
                    {
                        LigneAchat ecr = context as LigneAchat;
                        if (ecr != null)
                        {
                            editBuilder.OpenElement(333, "input");
                            editBuilder.AddAttribute(334, "type", "text");
                            editBuilder.AddAttribute(335, "class", "form-control");
                            editBuilder.AddAttribute(336, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => KeyDownHandler(e, ecr, "Reference")));
                            editBuilder.AddAttribute(337, "value", BindConverter.FormatValue(ecr.Reference));
                            editBuilder.AddAttribute(338, "oninput", EventCallback.Factory.CreateBinder(this, (string valeur) => ecr.Reference = valeur, ecr.Reference));
                            editBuilder.SetUpdatesAttributeName("value");
                            editBuilder.CloseElement();
                        }
                    }));
                    columnsBuilder.CloseComponent();

                    // The article label is filled by ChercherArticle and cannot be edited by hand.
                    columnsBuilder.OpenComponent<GridColumn>(340);
                    columnsBuilder.AddAttribute(341, "Field", "Libelle");
                    columnsBuilder.AddAttribute(342, "HeaderText", "Article");
                    columnsBuilder.AddAttribute(343, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(344, "Type", Syncfusion.Blazor.Grids.ColumnType.String);
                    columnsBuilder.AddAttribute(345, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                    columnsBuilder.AddAttribute(346, "Width", "300");
                    columnsBuilder.AddAttribute(347, "Visible", true);
                    columnsBuilder.AddAttribute(348, "AllowEditing", false);
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(350);
                    columnsBuilder.AddAttribute(351, "Field", "Stock");
                    columnsBuilder.AddAttribute(352, "HeaderText", "Stock");
                    columnsBuilder.AddAttribute(353, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(354, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    columnsBuilder.AddAttribute(355, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(356, "Format", "N0");
                    columnsBuilder.AddAttribute(357, "Width", "120");
                    columnsBuilder.AddAttribute(358, "Visible", true);
                    columnsBuilder.AddAttribute(359, "AllowEditing", false);
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(361);
                    columnsBuilder.AddAttribute(362, "Field", "Qte");
                    columnsBuilder.AddAttribute(363, "HeaderText", "Qté");
                    columnsBuilder.AddAttribute(364, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(365, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    columnsBuilder.AddAttribute(366, "Format", "N2");
                    columnsBuilder.AddAttribute(367, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    columnsBuilder.AddAttribute(368, "Width", "120");
                    columnsBuilder.AddAttribute(369, "Visible", true);
                    columnsBuilder.AddAttribute(370, "EditTemplate", (RenderFragment<object>)(context => editBuilder =>
                    {
                        LigneAchat ecr = context as LigneAchat;
                        if (ecr != null)
                        {
                            editBuilder.OpenElement(371, "input");
                            editBuilder.AddAttribute(372, "type", "text");
                            editBuilder.AddAttribute(373, "class", "form-control");
                            editBuilder.AddAttribute(374, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => KeyDownHandler(e, ecr, "Qte")));
                            editBuilder.AddAttribute(375, "value", BindConverter.FormatValue(ecr.Qte));
                            // Qte, HT and TTC use onchange binders that convert the text to
                            // decimal? and write it to the line, unlike Reference, which updates
                            // on input.
                            editBuilder.AddAttribute(376, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? valeur) => ecr.Qte = valeur, ecr.Qte));
                            editBuilder.SetUpdatesAttributeName("value");
                            editBuilder.CloseElement();
                        }
                    }));
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(378);
                    columnsBuilder.AddAttribute(379, "Field", "HT");
                    columnsBuilder.AddAttribute(380, "HeaderText", "Mt. HT");
                    columnsBuilder.AddAttribute(381, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(382, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    columnsBuilder.AddAttribute(383, "Format", "C2");
                    columnsBuilder.AddAttribute(384, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    columnsBuilder.AddAttribute(385, "Width", "130");
                    columnsBuilder.AddAttribute(386, "Visible", true);
                    columnsBuilder.AddAttribute(387, "EditTemplate", (RenderFragment<object>)(context => editBuilder =>
                    {
                        LigneAchat ecr = context as LigneAchat;
                        if (ecr != null)
                        {
                            editBuilder.OpenElement(388, "input");
                            editBuilder.AddAttribute(389, "type", "text");
                            editBuilder.AddAttribute(390, "class", "form-control");
                            editBuilder.AddAttribute(391, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => KeyDownHandler(e, ecr, "HT")));
                            editBuilder.AddAttribute(392, "value", BindConverter.FormatValue(ecr.HT));
                            editBuilder.AddAttribute(393, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? valeur) => ecr.HT = valeur, ecr.HT));
                            editBuilder.SetUpdatesAttributeName("value");
                            editBuilder.CloseElement();
                        }
                    }));
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(395);
                    columnsBuilder.AddAttribute(396, "Field", "Ctva");
                    columnsBuilder.AddAttribute(397, "HeaderText", "T");
                    columnsBuilder.AddAttribute(398, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(399, "Type", Syncfusion.Blazor.Grids.ColumnType.Integer);
                    columnsBuilder.AddAttribute(400, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(401, "Width", "25");
                    columnsBuilder.AddAttribute(402, "Visible", true);
                    columnsBuilder.AddAttribute(403, "AllowEditing", false);
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(405);
                    columnsBuilder.AddAttribute(406, "Field", "TTC");
                    columnsBuilder.AddAttribute(407, "HeaderText", "Mt. TTC");
                    columnsBuilder.AddAttribute(408, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(409, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    columnsBuilder.AddAttribute(410, "Format", "C2");
                    columnsBuilder.AddAttribute(411, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                    columnsBuilder.AddAttribute(412, "Width", "140");
                    columnsBuilder.AddAttribute(413, "Visible", true);
                    columnsBuilder.AddAttribute(414, "EditTemplate", (RenderFragment<object>)(context => editBuilder =>
                    {
                        LigneAchat ecr = context as LigneAchat;
                        if (ecr != null)
                        {
                            editBuilder.OpenElement(415, "input");
                            editBuilder.AddAttribute(416, "type", "text");
                            editBuilder.AddAttribute(417, "class", "form-control");
                            editBuilder.AddAttribute(418, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => KeyDownHandler(e, ecr, "TTC")));
                            editBuilder.AddAttribute(419, "value", BindConverter.FormatValue(ecr.TTC));
                            editBuilder.AddAttribute(420, "onchange", EventCallback.Factory.CreateBinder(this, (decimal? valeur) => ecr.TTC = valeur, ecr.TTC));
                            editBuilder.SetUpdatesAttributeName("value");
                            editBuilder.CloseElement();
                        }
                    }));
                    columnsBuilder.CloseComponent();

                    // Marge, Coeff and PuvTTC are display-only columns.
                    columnsBuilder.OpenComponent<GridColumn>(422);
                    columnsBuilder.AddAttribute(423, "Field", "Marge");
                    columnsBuilder.AddAttribute(424, "HeaderText", "Marge");
                    columnsBuilder.AddAttribute(425, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(426, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    columnsBuilder.AddAttribute(427, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(428, "Width", "70");
                    columnsBuilder.AddAttribute(429, "Visible", true);
                    columnsBuilder.AddAttribute(430, "AllowEditing", false);
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(432);
                    columnsBuilder.AddAttribute(433, "Field", "Coeff");
                    columnsBuilder.AddAttribute(434, "HeaderText", "Coeff");
                    columnsBuilder.AddAttribute(435, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(436, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    columnsBuilder.AddAttribute(437, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(438, "Width", "70");
                    columnsBuilder.AddAttribute(439, "Visible", true);
                    columnsBuilder.AddAttribute(440, "AllowEditing", false);
                    columnsBuilder.CloseComponent();

                    columnsBuilder.OpenComponent<GridColumn>(442);
                    columnsBuilder.AddAttribute(443, "Field", "Puvttc");
                    columnsBuilder.AddAttribute(444, "HeaderText", "PuvTTC");
                    columnsBuilder.AddAttribute(445, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(446, "Type", Syncfusion.Blazor.Grids.ColumnType.Decimal);
                    columnsBuilder.AddAttribute(447, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    columnsBuilder.AddAttribute(448, "Width", "70");
                    columnsBuilder.AddAttribute(449, "Visible", true);
                    columnsBuilder.AddAttribute(450, "AllowEditing", false);
                    columnsBuilder.CloseComponent();
                }));
                gridBuilder.CloseComponent();
            }));
            // The captured grid reference is used by every EditCellAsync, EndEditAsync and Refresh
            // call.
            builder.AddComponentReferenceCapture(451, reference => m_grid_ecritures = (SfGrid<LigneAchat>)reference);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();

            // écran de chargement
            if (m_isLoading)
            {
                builder.OpenElement(452, "div");
                builder.AddAttribute(453, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
                builder.OpenComponent<MudProgressCircular>(454);
                builder.AddAttribute(455, "Color", MudBlazor.Color.Secondary);
                builder.AddAttribute(456, "Indeterminate", true);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Page-level CSS emitted as markup on every render.
            builder.AddMarkupContent(457, @"<style>
    h1 {
        color: black;
        text-align: center;
        /* font-family: Monaco; */
    }

    .pointé {
        background-color: #ffff33 !important;
        color: black !important;
    }

    .pointe_apres {
        background-color: #871ee5 !important;
        color: black !important;
    }

    .text-right {
        text-align: right;
    }

    @media (max-width: 600px) {
        .text-right {
            text-align: left !important;
        }
    }

    .MaMudDatePicker {
        min-width: 135px;
    }

    .coul_bloq {
        background-color: slategray !important;
    }

    .coul_ref {
        background-color: lightcoral !important;
    }

</style>");
        }


    }
}
