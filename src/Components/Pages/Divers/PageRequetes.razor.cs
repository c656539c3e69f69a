/*
 * Admin page that runs a SQL text typed by the user and shows the result in a grid. ExecuteQuery
 * sends the text to the data service with a token that cancels itself after a timeout. It turns
 * the returned DataTable into one ExpandoObject per row for the grid, and writes a success or
 * error text into two labels that are hidden when empty. The m_isLoading property re-renders on
 * every set, which shows or hides the spinner overlay, while m_requete_en_cours blocks re-entry
 * and disables the button. Leaving the page and disposing it both go through FermerPage, which
 * unhooks the location handler and cancels a running query.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using Blazored.LocalStorage;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;
using System.Data.SqlTypes;
using System.Data;
using System.Security.Policy;
using System.Security.Claims;
using System.Net.Http;
using static MudBlazor.Defaults;
using System.Collections;
using System.Dynamic;
using Microsoft.Data.SqlClient;
using System.Text;

namespace BraleZo.Siteweb.Components.Pages.Divers
{
    [Authorize(Roles = "ADMIN,BRALEZO")]
    [Route("/requetes")] 
    public partial class PageRequetes : ComponentBase, IDisposable
    {
        [Inject] private IDataService DataService { get; set; }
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
        [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; }
        [Inject] private ISnackbar Snackbar { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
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
        [Inject] private SfDialogService DialogSfService { get; set; }
        /// <summary>
        /// Created again for each query with its own timeout; FermerPage cancels it when the page
        /// is left.
        /// </summary>
        private CancellationTokenSource m_cancellationTokenSource;
        /// <summary>
        /// Text of the red label; null or empty hides it. ExecuteQuery clears it at the start of
        /// each run.
        /// </summary>
        private string m_ereurMessage = null;

        /// <summary>
        /// Kept alongside m_gridData because the grid columns are built from its Columns, one
        /// column per column name.
        /// </summary>
        private DataTable m_dataTable;
        /// <summary>
        /// Stays null until a query succeeds, and the grid is rendered only when it is not null.
        /// </summary>
        private IEnumerable<object> m_gridData;

        /// <summary>
        /// Blocks concurrent runs and also sets the Disabled state of the Execute button.
        /// </summary>
        private bool m_requete_en_cours;

        private SfGrid<object> m_grid;


        #region Paramètres de page

        // Indique si la page est en cours de chargement
        private bool m_isloading = false;
        /// <summary>
        /// The setter calls StateHasChanged so the overlay appears or disappears as soon as the
        /// flag changes, not only when the event handler returns.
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
        #endregion

        // Chargement:
        // ***********

        /// <summary>
        /// charge la page au demarage
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try 
            {
                await base.OnInitializedAsync();
                // Removed again in FermerPage, so the NavigationManager does not keep a reference
                // to this component after it is gone.
                NavigationManager.LocationChanged += OnLocationChanged;

                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true,false);
            }
        }

        /// <summary>
        /// ajuste la taille de la grille au premier rendu de la page
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Only the first render resizes the grid, so the JavaScript call is not repeated
                // on every re-render.
                if (!firstRender)
                {
                    return;
                }

                await ResizeGrid();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true,false);
            }
        }


        /// <summary>
        /// Declared async void because it is an event handler; its errors are caught here and shown
        /// in a dialog.
        /// </summary>
        private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true,false);
            }
        }

        /// <summary>
        /// FermerPage may already have run on a location change; removing the handler again is
        /// harmless, and the IsCancellationRequested check skips a source that is already
        /// cancelled.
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
        /// méthode appelée juste avant la fermeture de la page
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager.LocationChanged -= OnLocationChanged;

                if (m_cancellationTokenSource != null && !m_cancellationTokenSource.IsCancellationRequested)
                {
                    m_cancellationTokenSource.Cancel();
                    m_cancellationTokenSource.Dispose();
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }

        }

        private async void ChargerPage()
        {
            m_isLoading = true;

            try
            {
            }
            finally
            {
                m_isLoading = false;
                StateHasChanged();
            }
        }

        // Méthodes:
        // ********
        private async Task ResizeGrid()
        {
            try
            {
                // ajuste la taille des formulaires pour qu'ils s'adaptent à la taille de l'écran 
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");

                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        private async Task ExecuteQuery() 
        {
            try
            {
                // A second click while a query runs is ignored rather than queued.
                if (m_requete_en_cours)
                {
                    return;
                }

                // Blank or whitespace-only text never reaches the database; only the message is
                // set and the loading flags are not touched.
                if (string.IsNullOrWhiteSpace(m_requeteSQL))
                {
                    m_ereurMessage = "Veuillez entrer une requête SQL.";
                    return;
                }

                m_requete_en_cours = true;
                m_isLoading = true;
                m_ereurMessage = null;
                // Clearing both labels first means only the outcome of this run is shown.
                m_info_result_requete = null;

                // Example: if Constantes.m_timeOut_requete is 30, the token cancels itself 30
                // seconds after this line; if RunSqlQueryAsync honours the token, the wait ends in
                // the OperationCanceledException branch.
                m_cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                m_dataTable = await DataService.RunSqlQueryAsync(m_requeteSQL, m_cancellationTokenSource.Token);

                // The conversion is lazy, so the rows become expandos only when the grid
                // enumerates m_gridData, and again on each later enumeration.
                m_gridData = ConvertDataTableToDynamic(m_dataTable);
                m_info_result_requete = "Requête exécutée avec succès.";
               
            }
            catch (SqlException sqlEx)
            {
                // Gérer les exceptions SQL spécifiques
                StringBuilder errorMessage = new StringBuilder();
                errorMessage.AppendLine("Erreur SQL détectée :");

                // One SqlException can carry several errors; two failing statements, for example,
                // give two blocks of code, message, line and procedure.
                foreach (SqlError error in sqlEx.Errors)
                {
                    errorMessage.AppendLine($"- Code : {error.Number}");
                    errorMessage.AppendLine($"  Message : {error.Message}");
                    errorMessage.AppendLine($"  Ligne : {error.LineNumber}");
                    errorMessage.AppendLine($"  Procédure : {error.Procedure}");
                }

                m_ereurMessage = errorMessage.ToString();

            }
            catch (OperationCanceledException opEx)
            {
                // Reached whenever the token is cancelled, including through its timeout.
                m_ereurMessage = "La requête a été annulée pour cause de timeout.\n" + opEx.Message ;
            }
            catch (Exception ex)
            {
                // Gérer les autres exceptions
                m_ereurMessage = "Erreur: " + (ex.InnerException?.Message ?? ex.Message);
            }
            finally
            {
                // Runs after success and after failure; the setter on m_isLoading re-renders the
                // page with the new labels and removes the overlay.
                await ResizeGrid();
                m_isLoading = false;
                m_requete_en_cours = false;
            }
        }

        /// <summary>
        /// Example: columns Id and Nom with a row (1, "A") give an object with Id = 1 and Nom =
        /// "A". These keys match the Field names given to the grid columns, and DBNull values are
        /// copied as they are.
        /// </summary>
        static IEnumerable<dynamic> ConvertDataTableToDynamic(DataTable dataTable)
        {
            foreach (DataRow row in dataTable.Rows)
            {
                // Typed as IDictionary so that any column name, including one with spaces, can be
                // set as a key.
                IDictionary<string, object> expando = new ExpandoObject();
                foreach (DataColumn column in dataTable.Columns)
                {
                    expando[column.ColumnName] = row[column];
                }
                yield return expando;
            }
        }


    }
}
