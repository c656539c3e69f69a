/*
 * Declares the injected services and starting field values of a partial Blazor component. Every
 * property marked [Inject] is filled by dependency injection before the component's lifecycle
 * methods run, so none can be used from a constructor. The other fields hold page state: a section
 * name that defaults to "general", an empty mapping table, a flag set to true, two empty
 * hashtables and ten one-letter column selectors.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections;
using System.Data;
using System.Net.Http;
using ClosedXML.Excel;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Providers;
using MethodBoundaryAspect.Fody.Attributes;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Blazored.LocalStorage;
using MudBlazor;
using System.Net.Mail;
using ExcelDataReader;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Syncfusion.Blazor.Grids;


namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie
{
    //------------------------------------------------------------------------------------------------------
    //
    //---> est utilisée dans le menu : Comptabilité/Saisie/Import de fichier csv
    //
    //------------------------------------------------------------------------------------------------------
    public partial class PageImportationFichierCSV : ComponentBase, IDisposable
    {
        //------------------------------
        // Variables qui dont utilisées pour récupérer les services
        //------------------------------
        [Inject] private CircuitStateService CircuitStateService { get; set; }
        [Inject] private IUpdateService UpdateService { get; set; }
        [Inject] private IMessageService MessageService { get; set; }
        [Inject] private PDFService PDFService { get; set; }
        [Inject] private ODSService ODSService { get; set; }
        [Inject] private CSVService CSVService { get; set; }
        [Inject] private ExcelService ExcelService { get; set; }
        [Inject] private IEmailService EmailService { get; set; }
        [Inject] private IFileDownloadService FileDownloadService { get; set; }
        [Inject] private IJSRuntime JSRuntime { get; set; }
        /// <summary>
        /// ProtectedSessionStorage relies on JavaScript interop, so reads and writes only work once
        /// the component runs interactively, not during prerendering.
        /// </summary>
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; }
        [Inject] private ISnackbar Snackbar { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject] private IDataService DataService { get; set; }
        [Inject] private IThemeService ThemeService { get; set; }
        [Inject] private AuthService AuthService { get; set; }
        [Inject] private UtilisateurService UtilisateurService { get; set; }
        [Inject] private ParametresService ParametresService { get; set; }
        [Inject] private IUtilService UtilService { get; set; }
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        /// <summary>
        /// The attribute on its own line applies to the next property just like the inline ones.
        /// Two dialog services coexist here, MudBlazor's IDialogService and this Syncfusion one, so
        /// a caller must use the one that matches its dialog library.
        /// </summary>
        [Inject]
        private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }


        //-------------- Variables utilisées pour la gestion des menus internes du composant ------------
        private string activeSection { get; set; } = "general";

        //--------------------------------------------------------------

        private DataTable m_dataTable_mappage { get; set; } = new DataTable();

        /// <summary>
        /// Starts true and is mutable, so any change lasts for the rest of this component instance.
        /// </summary>
        private bool m_bloquer_centralisateur = true;

        /// <summary>
        /// Non-generic Hashtable: keys and values are object, so lookups need casts, and reading a
        /// missing key returns null rather than throwing.
        /// </summary>
        private Hashtable m_tabCli = new Hashtable();
        private Hashtable m_tabFourn = new Hashtable();

        /// <summary>
        /// Each of these ten fields holds one lowercase letter, assigned a through j in declaration
        /// order. By default the letters are distinct, for example journal is "a" and lettrage is
        /// "j". Nothing here prevents two fields from later holding the same letter.
        /// </summary>
        private string m_colonne_journal = "a";
        private string m_colonne_date = "b";
        private string m_colonne_libelle = "c";
        private string m_colonne_reference = "d";
        private string m_colonne_debit = "e";
        private string m_colonne_credit = "f";
        private string m_colonne_compte = "g";
        private string m_colonne_contrepartie = "h";
        private string m_colonne_intitule = "i";
        private string m_colonne_lettrage = "j";
    }
}
