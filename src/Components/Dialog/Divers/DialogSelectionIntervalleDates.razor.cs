/*
 * Shows a dialog where the user picks a start and an end date with two Syncfusion date pickers,
 * and returns them as an IntervalleDates. On initialization it subscribes to navigation changes
 * and replaces start or end dates earlier than 1990 with today. After the first render it focuses
 * the start picker. Enter in the start picker moves focus to the end picker, and Enter in the end
 * picker closes the dialog with the result. Navigating away or disposing the component removes the
 * navigation handler, and every handler reports exceptions through ClassErreur.AfficheErreur.
 */
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Calendars;
using System;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Components.Dialog.Divers
{
    public partial class DialogSelectionIntervalleDates : ComponentBase, IDisposable
    {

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
        private IDialogService DialogService { get; set; }
        [Inject]
        private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }
        [Inject]
        private System.Net.Http.HttpClient HttpClient { get; set; }
        [Inject]
        private Providers.CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject]
        private Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject]
        private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; }
        /// <summary>
        /// Instance of the hosting MudBlazor dialog; Valider closes it to hand the chosen interval
        /// back to whoever opened the dialog.
        /// </summary>
        [CascadingParameter]
        MudDialogInstance MudDialog { get; set; }

        /// <summary>
        /// Start date given by the caller; ChargerPage replaces values earlier than 1990, such as
        /// an unset default DateTime, with today, and Valider returns its date part as Debut.
        /// </summary>
        [Parameter]
        public DateTime m_debut { get; set; }

        /// <summary>
        /// End date given by the caller, with the same pre-1990 replacement in ChargerPage; Valider
        /// returns its date part as Fin.
        /// </summary>
        [Parameter]
        public DateTime m_fin { get; set; }

        /// <summary>
        /// Component references that are assigned only once the markup has rendered, which is why
        /// focus is first set in OnAfterRenderAsync and not during initialization.
        /// </summary>
        SfDatePicker<DateTime> dt_debut;
        SfDatePicker<DateTime> dt_fin;

        bool m_isloading = false;

        /// <summary>
        /// The setter calls StateHasChanged, so each change immediately re-renders anything that
        /// depends on the loading flag.
        /// </summary>
        private bool m_isLoading { get { return m_isloading; } set { m_isloading = value; StateHasChanged(); } }

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // FermerPage removes this subscription, both on navigation and on Dispose, so the
                // handler does not keep the component alive after it goes away.
                NavigationManager.LocationChanged += this.OnLocationChanged;
                // ChargerPage is not awaited, but on its normal path it contains no await, so the
                // dates are already adjusted before the first render.
                ChargerPage();
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", e.ToString(), false, true, false);
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                // Focus is set only after the first render; doing it on later renders would pull
                // focus back to the start picker after each refresh.
                if (firstRender == false) return;
                await dt_debut.FocusAsync();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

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

        private async void FermerPage()
        {
            try
            {
                // Unsubscribing a second time, once on navigation and again on Dispose, has no
                // effect because removing a delegate that is no longer attached is a no-op.
                NavigationManager.LocationChanged -= this.OnLocationChanged;
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", e.ToString(), false, true, false);
            }
        }

        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                // The threshold reads as January 1 in both day-first and month-first cultures. An
                // unset parameter defaults to year 1, which is below it and therefore becomes
                // today.
                if (m_debut < Convert.ToDateTime("01/01/1990"))
                {
                    m_debut = DateTime.Today;
                }
                if (m_fin < Convert.ToDateTime("01/01/1990"))
                {
                    m_fin = DateTime.Today;
                }
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString(), false, true, false);
            }
            finally
            {
                m_isLoading = false;
            }
        }

        private async Task Valider()
        {
            try
            {
                // Only the date parts are kept, so any time of day the pickers carry is dropped
                // and both bounds fall at midnight.
                IntervalleDates m_intervalle = new();
                m_intervalle.Debut = m_debut.Date;
                m_intervalle.Fin = m_fin.Date;
                // The interval is returned as the Data of an Ok result, which the code awaiting
                // the dialog reads.
                MudDialog.Close(DialogResult.Ok(m_intervalle));
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", e.ToString(), false, true, false);
            }
        }

        private async void KeyPressed_DatetimeDebut(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    // The start picker loses focus before the end picker gains it, so the two
                    // pickers never hold focus together.
                    await dt_debut.FocusOutAsync();
                    await dt_fin.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        private async void KeyPressed_DatetimeFin(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    // Enter in the end picker does the same as validating, closing the dialog with
                    // the current dates.
                    await Valider();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }

        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                // Calls the page-level JavaScript function selectElement with the element id
                // passed by the markup. If that function is not loaded, the call throws and the
                // error dialog is shown instead.
                await this.JSRuntime.InvokeVoidAsync("selectElement", id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
        }
    }
}
