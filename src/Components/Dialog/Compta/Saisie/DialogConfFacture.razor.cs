using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using MudBlazor;
using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Classe.Compta;
using Microsoft.AspNetCore.Components.Web;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Http.Features;
using System;
using BraleZo.Siteweb.Providers;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;
using System.Net.Http;
using System.Threading;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;

namespace BraleZo.Siteweb.Components.Dialog.Compta.Saisie;

public partial class DialogConfFacture : ComponentBase, IDisposable
{
    #region Inject

    [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; } // Service pour le stockage sécurisé
    [Inject] private CircuitStateService CircuitStateService { get; set; } // Service pour l'état du circuit
    [Inject] private IUpdateService UpdateService { get; set; } // Service pour la mise à jour
    [Inject] private IMessageService MessageService { get; set; } // Service pour les messages
    [Inject] private PDFService PDFService { get; set; } // Service pour la gestion des PDF
    [Inject] private ODSService ODSService { get; set; } // Service pour la gestion des fichiers ODS
    [Inject] private CSVService CSVService { get; set; } // Service pour la gestion des fichiers CSV
    [Inject] private ExcelService ExcelService { get; set; } // Service pour la gestion des fichiers Excel
    [Inject] private IEmailService EmailService { get; set; } // Service pour la gestion des emails
    [Inject] private IFileDownloadService FileDownloadService { get; set; } // Service pour le telechargement de fichier
    [Inject] private IJSRuntime JSRuntime { get; set; } // Service pour l'interopérabilité JavaScript
    [Inject] private ISnackbar Snackbar { get; set; } // Service pour afficher des messages à l'utilisateur
    [Inject] private NavigationManager NavigationManager { get; set; } // Service pour la navigation entre les pages
    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } // Fournit l'accès au contexte HTTP actuel.
    [Inject] private IDataService DataService { get; set; } // Service pour accéder aux données
    [Inject] private IThemeService ThemeService { get; set; } = null!; // Service pour le style
    [Inject] private AuthService AuthService { get; set; } // Service pour l'authentification des utilisateurs
    [Inject] private UtilisateurService UtilisateurService { get; set; } // Service pour la gestion des utilisateurs
    [Inject] private ParametresService ParametresService { get; set; } // Service pour les paramètres de l'application
    [Inject] private IUtilService UtilService { get; set; } // Service pour les fonctions utilitaires
    [Inject] private IDialogService DialogService { get; set; } // Service pour les dialogues
    [Inject] private ILocalStorageService LocalStorage { get; set; } // Permet de manipuler le storage du navigateur
    [Inject] private HttpClient HttpClient { get; set; } // Client HTTP pour les requêtes HTTP
    [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } // Fournit l'état de l'authentification pour Blazor Server.
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } // provider d'état des autorisations
    [Inject] private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }
    #endregion

    [CascadingParameter] MudDialogInstance MudDialog { get; set; }  // Référence au dialog parent

    string m_titre = "";

    [Parameter] public int m_num_fac { get; set; }
    [Parameter] public string m_type_fac { get; set; }
    [Parameter] public string m_libelle { get; set; }
    [Parameter] public int m_poste_tiers { get; set; }
    [Parameter] public decimal m_montant { get; set; }
    [Parameter] public string m_ref_fac { get; set; }
    [Parameter] public DateTime m_date_fac { get; set; }

    private string m_Erreur;        // Erreur à afficher
    private CancellationTokenSource m_cancellationToken;  // Token de cancellation pour les tâches asynchrones
    private BanqueSociete selectedBanque;
    private bool m_isLoading
    {
        get => m_isloading;
        set
        {
            m_isloading = value;
            StateHasChanged();
        }
    }
    private bool m_isloading;

    private string pressedKey;  // Touche pressée par l'utilisateur
    private List<string> clickedEvents = new();   // stocke les évènements cliqués pour le return
    private DotNetObjectReference<DialogConfFacture> m_dotNetHelper;  // Helper pour les interactions JS

    #region Chargement de la page

    protected override async Task OnInitializedAsync()
    {
        try
        {
            await base.OnInitializedAsync();
            // This subscription is removed in FermerPage, so the navigation manager stops calling
            // this dialog once it is closed.
            NavigationManager.LocationChanged += OnLocationChanged;
            ChargerPage();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Only the first render registers the key handler. JS interop is not available before
            // the component has rendered, and registering on every render would add the handler
            // again.
            if (!firstRender) return;
            await InitKeyboardEvents();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    ///     Est déclenché à l'annulation de la page
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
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

    #endregion

    #region Fermeture de la page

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
    /// Both Dispose and navigation call this, so it can run more than once. The token block is
    /// guarded by a null check and clears the field, so a second pass skips it.
    /// </summary>
    private async void FermerPage()
    {
        try
        {
            NavigationManager.LocationChanged -= OnLocationChanged;

            if (m_cancellationToken!=null) 
            {
                try
                {
                    // Cancel is requested only while no cancellation is pending. A token source
                    // already disposed elsewhere throws ObjectDisposedException, which is
                    // swallowed so the Dispose and null reset below still run.
                    if (!m_cancellationToken.IsCancellationRequested)
                    {
                        if (!m_cancellationToken.Token.IsCancellationRequested)
                            m_cancellationToken.Cancel();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Déjà disposé, ignorez
                }                
                m_cancellationToken.Dispose();
                m_cancellationToken = null;
            }

            await DisableKeyboardEvents();

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
        }
    }

    #endregion

    #region Fonctions permettant de charger les données

    private async void ChargerPage()
    {
        // Every assignment calls StateHasChanged, so the dialog renders again when loading starts
        // and again when it ends.
        m_isLoading = true;
        try
        {
            // The title is the type followed by the number, for example type "FA" and number 125
            // give "FA 125". It is built in OnInitializedAsync, when the parameters have already
            // been set.
            m_titre = m_type_fac + " " + m_num_fac.ToString();

        } 
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
        finally
        {
            m_isLoading = false;
        }
    }

    #endregion

    #region Evènement

    /// <summary>
    ///     Ouvre la saisie du règlement de la facture
    /// </summary>
    private async Task SaisieCheque()
    {
        try
        {
            // The payment dialog gets the third party as a PlanComptable built only from the
            // account number and label, plus the invoice amount, reference and date passed into
            // this dialog.
            var parameters = new DialogParameters
            {
                ["m_tiers"] = new PlanComptable { Pc_poste = m_poste_tiers , Pc_intitule = m_libelle,  },
                ["m_tiers_lib"] = m_libelle,
                ["m_montant"] = m_montant,
                ["m_ref_fac"] = m_ref_fac,
                ["m_date_fac"] = m_date_fac,
                ["Fermer_page"] = true,
            };

            // BackdropClick is false, so a click outside cannot dismiss payment entry partway
            // through. Only the close button or the page's own result ends it.
            var dialog = await DialogService.ShowAsync<Pages.Compta.Banque.PageSaisieReglement>(
                "Saisie règlement ",
                parameters,
                new DialogOptions
                {
                    BackdropClick = false,
                    CloseButton = true,
                    MaxWidth = MaxWidth.Medium,
                    FullWidth = true
                });

            // This waits until the payment dialog closes, and this confirmation dialog stays open
            // underneath in the meantime.
            var result = await dialog.Result;
            // Returned data only triggers a rerender. Nothing from the payment result is stored
            // here or passed on to the caller.
            if (!result.Canceled)
            {
                if (result.Data != null)
                {
                    StateHasChanged();
                }
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    ///     Valide les paramètres de sélection et ferme la boîte de dialogue si OK
    /// </summary>
    private async Task ValiderSaisie(string st)
    {
        try
        {
            // "F1" closes at once with no payment entry. "F2" first runs the payment dialog to
            // completion.
            if (st == "F1") 
            {
                // Aucune saisie de reglements
            }
            else if (st == "F2") 
            {
                await SaisieCheque();
            }
            // For "F2" this runs only after SaisieCheque returns, whether the payment was saved or
            // cancelled. The caller therefore always receives "F2" once payment entry is over.
            MudDialog.Close(DialogResult.Ok(st));
        }
        catch (Exception ex)
        {
            // If showing the payment dialog throws, the close above is skipped and this
            // confirmation dialog stays open with the error displayed.
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Installation du margquage des touches activées
    /// </summary>
    /// <returns></returns>
    private async Task InitKeyboardEvents()
    {
        // The reference wraps this instance so the browser script can call OnKeyDown. It is
        // disposed in DisableKeyboardEvents only after unregisterKeyEvents has run.
        m_dotNetHelper = DotNetObjectReference.Create(this);
        await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
    }

    /// <summary>
    /// Desinstallation du margquage des touches activées
    /// </summary>
    /// <returns></returns>
    private async Task DisableKeyboardEvents()
    {
        try 
        {
            // This is null when the first render never registered the handler, and in that case
            // nothing has to be removed in the browser.
            if (m_dotNetHelper != null)
            {
                await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                m_dotNetHelper.Dispose();
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Fonction appelée à la validation de la touche 
    /// </summary>
    /// <param name="key"></param>
    [JSInvokable("OnKeyDown")]
    public async void OnKeyDown(string key)
    {
        try
        {
            // The key is uppercased before comparing, so "F1" and "F2" are matched by name. Any
            // other key is ignored and the dialog stays open.
            pressedKey = key.ToUpper();
            // traitement en fonction de la touche 
            if (pressedKey == "F1")  // Facturation
            {
                await ValiderSaisie("F1");
            }
            else if (pressedKey == "F2")
            {
                await ValiderSaisie("F2");
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    #endregion

}
