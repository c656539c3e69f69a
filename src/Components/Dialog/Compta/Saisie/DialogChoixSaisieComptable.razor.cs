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

public partial class DialogChoixSaisieComptable : ComponentBase, IDisposable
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

    private string m_Erreur;        // Erreur à afficher
    private CancellationTokenSource m_cancellationToken;  // Token de cancellation pour les tâches asynchrones
    private BanqueSociete selectedBanque;

    private string pressedKey; // touche appuyée, utilisée dans le context menu
    /// <summary>
    /// Every assignment calls StateHasChanged, so setting this to true and then false renders the
    /// dialog twice.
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
    private bool m_isloading;

    private List<string> clickedEvents = new();  // stocke les évènements cliqués pour le return
    private readonly object _lock = new();  // objet de verrou pour synchronisation
    private DotNetObjectReference<DialogChoixSaisieComptable> m_dotNetHelper;  // Helper pour les interactions JS
    private bool isSelecting;  // en cours de selection

    #region Chargement de la page

    protected override async Task OnInitializedAsync()
    {
        try
        {
            await base.OnInitializedAsync();
            // This subscription is removed in FermerPage. Navigating away therefore closes the
            // page's resources instead of leaving the navigation manager holding a handler on a
            // closed dialog.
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
            // again each time.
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
            // Keyboard handlers are removed last, after the token has been cancelled and released.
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
        m_isLoading = true;
        try
        {

        } 
        finally
        {
            m_isLoading = false;
        }
    }

    #endregion

    #region Evènement

    /// <summary>
    ///     Valide les paramètres de sélection et ferme la boîte de dialogue si OK
    /// </summary>
    private async Task ValiderSaisie(string st)
    {
        try
        {
            // The dialog result carries the chosen mode letter, "S", "G" or "M", which the caller
            // reads from DialogResult.Data.
            MudDialog.Close(DialogResult.Ok(st));
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Insatllation du margquage des touches activées
    /// </summary>
    /// <returns></returns>
    private async Task InitKeyboardEvents()
    {
        // The reference wraps this instance so the browser script can call OnKeyDown. It has to
        // stay alive until unregisterKeyEvents has run, which is why DisableKeyboardEvents
        // disposes it only after that JS call.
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
            // The key is uppercased so "s", "g" and "m" match as well. Any other key is ignored
            // and the dialog stays open.
            pressedKey = key.ToUpper();

            // traitement en fonction de la touche 
            if (pressedKey == "S")  // Saisie libre
            {
                await ValiderSaisie("S");
            }
            else if (pressedKey == "G")
            {
                await ValiderSaisie("G");
            }
            else if (pressedKey == "M")
            {
                await ValiderSaisie("M");
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }
    #endregion

}
