/*
 * Declares the services that Blazor injects into the page displaying accounting entries, along
 * with the page's state: the tab list, a selection label, a column-hiding flag and the selected
 * row. Blazor assigns every [Inject] property after the constructor runs and before the lifecycle
 * methods, so none of them is usable from a constructor or a field initializer.
 */
using Blazored.LocalStorage;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Popups;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Security.Claims;
using MethodBoundaryAspect.Fody.Attributes;
using Microsoft.AspNetCore.Components.Forms;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Data;
using ExcelDataReader;
using ClosedXML.Excel;
using System.Security.Cryptography;
using System.Security.Principal;
using Ionic.Zip;
using System.IO.Compression;
using iTextSharp.text.pdf;
using iTextSharp.text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Net.Mail;
namespace BraleZo.Siteweb.Components.Pages.Compta.Visu
{
    public partial class PageVisualisationEcritures : ComponentBase, IDisposable
    {
        #region injection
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

        /// <summary>
        /// ProtectedSessionStorage encrypts values with ASP.NET Core Data Protection and goes
        /// through JavaScript interop, so it cannot be read during prerendering; reads belong in
        /// OnAfterRenderAsync or later.
        /// </summary>
        [Inject]
        private ProtectedSessionStorage ProtectedSessionStore { get; set; }
        
        [Inject]
        private ISnackbar Snackbar { get; set; }
        
        // Injection du NavigationManager pour la navigation programmatique avec rechargement forcé
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// In an interactive Blazor Server circuit, HttpContext is only dependable during the
        /// initial HTTP request, so values read through this accessor later may be absent.
        /// </summary>
        [Inject]
        private IHttpContextAccessor HttpContextAccessor { get; set; }

        // Injection du service de données
        [Inject]
        private IDataService DataService { get; set; }

        // Injection du service de gestion des thèmes
        [Inject]
        private IThemeService ThemeService { get; set; }

        // Injection du service d'authentification
        [Inject]
        private AuthService AuthService { get; set; }

        // Injection du service des utilisateurs
        [Inject]
        private UtilisateurService UtilisateurService { get; set; }

        // Injection du service de paramètres généraux
        [Inject]
        private ParametresService ParametresService { get; set; }

        // Injection du service des utilitaires
        [Inject]
        private IUtilService UtilService { get; set; }

        // Injection du service de dialog MudBlazor pour afficher les dialogues
        [Inject]
        private IDialogService DialogService { get; set; }

        // Injection du service de stockage local du navigateur
        [Inject]
        private ILocalStorageService LocalStorage { get; set; }

        // Injection du client HTTP pour les requêtes vers WebAPI
        [Inject]
        private HttpClient HttpClient { get; set; }

        /// <summary>
        /// Injected by its concrete type, so members beyond those of the base
        /// AuthenticationStateProvider, injected just below, are reachable from the page.
        /// </summary>
        [Inject]
        private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }

        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }

        /// <summary>
        /// Named DialogSfService to keep the Syncfusion dialog service apart from the MudBlazor
        /// DialogService, since both libraries are used by the page.
        /// </summary>
        [Inject]
        private SfDialogService DialogSfService { get; set; }
        #endregion

        #region Variable
        /// <summary>
        /// A public field rather than a property, initialized to an empty list so it is never null
        /// when the page first renders.
        /// </summary>
        public List<Tab_EcrituresComptables> m_UserTabs = new List<Tab_EcrituresComptables>();
        string m_closeToggableTab = "Tab B";
        /// <summary>
        /// Defaults to "Tout voir" until another selection is assigned.
        /// </summary>
        private string m_string_selec { set; get; } = "Tout voir";
        bool m_cacher_colonnes = true;
       /// <summary>
       /// Starts at -1, which is not a valid zero-based row index, so it marks that no row has been
       /// selected yet.
       /// </summary>
       int m_currentLigneSelectionnee = -1;
        /// <summary>
        /// A private readonly instance suited to lock statements; because code outside the class
        /// cannot reach it, outside code cannot lock on it and block this page's critical sections.
        /// </summary>
        private readonly object _lock = new object();
        #endregion
    }
}
