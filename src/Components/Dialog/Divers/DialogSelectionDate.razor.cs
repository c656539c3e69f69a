/*
 * Shows a MudBlazor dialog holding one Syncfusion date picker and returns the chosen date to the
 * code that opened the dialog. The caller supplies m_date. At initialization, a value before 1
 * January 1990, such as an unset DateTime, is replaced by today. The picker's ValueChanged
 * callback writes every edit back into m_date. The Valider button and the Enter key both call
 * Valider, which closes the dialog with that value as an Ok result. Exceptions in these steps are
 * passed to ClassErreur.AfficheErreur instead of propagating.
 */
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Syncfusion.Blazor.Calendars;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.JSInterop;
using ClosedXML.Excel;
using MudBlazor;
using Blazored.LocalStorage;
using System.Linq.Expressions;
using System.Net.Http;
namespace BraleZo.Siteweb.Components.Dialog.Divers
{
    public class DialogSelectionDate : ComponentBase
    {
        #region Injections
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
        [Inject] private Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage.ProtectedSessionStorage ProtectedSessionStore { get; set; } = null!;
        [Inject] private ISnackbar Snackbar { get; set; } = null!;
        [Inject] private NavigationManager NavigationManager { get; set; } = null!;
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = null!;
        [Inject] private IDataService DataService { get; set; } = null!;
        [Inject] private IThemeService ThemeService { get; set; } = null!;
        [Inject] private AuthService AuthService { get; set; } = null!;
        [Inject] private UtilisateurService UtilisateurService { get; set; } = null!;
        [Inject] private ParametresService ParametresService { get; set; } = null!;
        [Inject] private IUtilService UtilService { get; set; } = null!;
        /// <summary>
        /// Cascaded by the MudBlazor dialog host. Valider closes the dialog through it, which ends
        /// the dialog and hands the result to the code awaiting it.
        /// </summary>
        [CascadingParameter] MudDialogInstance MudDialog { get; set; } = null!;
        [Inject] private IDialogService DialogService { get; set; } = null!;
        [Inject] private ILocalStorageService LocalStorage { get; set; } = null!;
        [Inject] private HttpClient HttpClient { get; set; } = null!;
        [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = null!;
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = null!;
        [Inject] private Syncfusion.Blazor.Popups.SfDialogService DialogSfService { get; set; } = null!;
        #endregion

        /// <summary>
        /// Assigned by the reference capture in BuildRenderTree once the picker instance exists, so
        /// it stays null before the first render.
        /// </summary>
        private SfDatePicker<DateTime> dt_debut = null!;


        #region Variables

        /// <summary>
        /// Set by the caller before the dialog opens and overwritten by each picker edit, so at
        /// close it holds the value the user last entered, and that value becomes the dialog's
        /// result.
        /// </summary>
        [Parameter] public DateTime m_date { get; set; }
        #endregion
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // ChargerPage is not awaited, but its body has no await outside its catch block,
                // so the date check finishes before this call returns and the first render already
                // shows the adjusted date.
                ChargerPage();
            }
            catch (Exception e)
            {
                // Failures during initialization are reported through the dialog service rather
                // than thrown, so OnInitializedAsync still completes and the dialog renders.
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", e.ToString(), false, true, false);
            }
        }

        private async void ChargerPage()
        {
            try
            {
                // Convert.ToDateTime parses with the current culture, but 01/01/1990 is the same
                // day whether read day-first or month-first. Example: an unset m_date,
                // DateTime.MinValue in year 1, is below it and becomes today at midnight, while
                // any date from 1990 on is kept unchanged.
                if (m_date < Convert.ToDateTime("01/01/1990"))
                    m_date = DateTime.Today;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        /// <summary>
        /// Called by both the Valider button and the Enter key handler, so both paths close the
        /// dialog the same way with the current m_date.
        /// </summary>
        private async Task Valider()
        {
            try
            {
                // DialogResult.Ok carries m_date as the result data, which the caller reads after
                // awaiting the dialog's result.
                MudDialog.Close(DialogResult.Ok(m_date));

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Wired to the picker's onkeydown parameter. Only the Enter key leads to Valider, and
        /// every other key does nothing here.
        /// </summary>
        private async void KeyPressed_DatetimeDebut(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await Valider();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
      

        /// <summary>
        /// Runs when the picker gains focus and does not read args, only the id. It calls the
        /// page's JavaScript function selectElement with that id, and a JSException, such as when
        /// that function is not defined on the page, is caught and shown through ClassErreur.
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
        /// Builds the markup by hand. The constant sequence numbers let Blazor's diff match each
        /// frame between renders, so they must stay unique and increase in source order, and the
        /// gap at 20 is allowed. The MudDialog receives three fragments: the title, the content
        /// holding the picker, and the actions holding the Valider button.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudBlazor.MudDialog>(0);
            builder.AddComponentParameter(1, "TitleClass", "background-theme texte-color-theme");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
            {
                title.AddMarkupContent(3, "Sélection de date");
            }));
            builder.AddAttribute(4, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<SfDatePicker<DateTime>>(5);
                content.AddComponentParameter(6, "ID", "date_deb");
                content.AddComponentParameter(7, "Placeholder", "Date");
                content.AddComponentParameter(8, "Width", "160px");
                // Day-first display format, so the fifth of March shows as 05/03 followed by the
                // four-digit year. With EnableMask, empty segments show the day, month and year
                // placeholders set in ChildContent below.
                content.AddComponentParameter(9, "Format", "dd/MM/yyyy");
                content.AddComponentParameter(10, "EnableMask", true);
                content.AddComponentParameter(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyPressed_DatetimeDebut));
                // Value, ValueChanged and ValueExpression together form a two-way binding on
                // m_date. Each change the picker raises assigns m_date, and because the callback
                // targets this component, it re-renders with the new value passed back as Value.
                content.AddComponentParameter(12, "Value", m_date);
                content.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime valeur) => { m_date = valeur; }));
                content.AddComponentParameter(14, "ValueExpression", (Expression<Func<DateTime>>)(() => m_date));
                content.AddAttribute(15, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<DatePickerMaskPlaceholder>(16);
                    child.AddComponentParameter(17, "Day", "day");
                    child.AddComponentParameter(18, "Month", "month");
                    child.AddComponentParameter(19, "Year", "year");
                    child.CloseComponent();
                    child.OpenComponent<DatePickerEvents<DateTime>>(21);
                    // The fixed id date_deb matches the ID given to the picker above, and changing
                    // one without the other makes selectElement receive an id that no longer
                    // matches the picker.
                    child.AddComponentParameter(22, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => { DateTimeFocusHandler(args, "date_deb"); }));
                    child.CloseComponent();
                }));
                // Stores the created picker instance in dt_debut after rendering.
                content.AddComponentReferenceCapture(23, reference => { dt_debut = (SfDatePicker<DateTime>)reference; });
                content.CloseComponent();
            }));
            builder.AddAttribute(24, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(25);
                actions.AddComponentParameter(26, "Color", Color.Primary);
                // OnClick targets Valider, so a click closes the dialog with the current m_date.
                actions.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Valider));
                actions.AddAttribute(28, "ChildContent", (RenderFragment)(texte =>
                {
                    texte.AddContent(29, "Valider");
                }));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
