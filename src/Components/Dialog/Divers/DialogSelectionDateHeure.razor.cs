/*
 * Shows a MudBlazor dialog with one Syncfusion picker formatted for date and time, and returns the
 * chosen DateTime to the code that opened the dialog. The picker is bound two-way to m_date, so
 * each edit is written back there. The Valider button and the Enter key both call Valider, which
 * closes the dialog with m_date as its Ok result. Markup, handlers and error reporting follow the
 * date-only dialog, differing in the display format and the wider field.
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
    public class DialogSelectionDateHeure : ComponentBase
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
        /// Cascaded by the MudBlazor dialog host. Closing through it ends the dialog and passes the
        /// result to the code awaiting it.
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
        /// Filled by the reference capture in BuildRenderTree after the picker is created, so it is
        /// null before the first render.
        /// </summary>
        private SfDatePicker<DateTime> dt_debut = null!;


        #region Variables

        /// <summary>
        /// The caller's initial value, which is shown with its time of day. Each picker edit
        /// replaces it, so at close it holds the value last entered.
        /// </summary>
        [Parameter] public DateTime m_date { get; set; }
        #endregion
        private async void ChargerPage()
        {
            try
            {
                if (m_date < Convert.ToDateTime("01/01/1990"))
                    m_date = DateTime.Today;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }

        /// <summary>
        /// Shared by the button and the Enter key path, so both give the same result.
        /// </summary>
        private async Task Valider()
        {
            try
            {
                // DialogResult.Ok carries the full DateTime, date and time, as the result data
                // read by the caller.
                MudDialog.Close(DialogResult.Ok(m_date));

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }
        }
        /// <summary>
        /// Attached to the picker's onkeydown parameter. Enter triggers Valider, and other keys are
        /// ignored here.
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
        /// The args value is unused, and only the id is sent to the JavaScript function
        /// selectElement. Interop errors, such as a JSException when the function is missing from
        /// the page, are caught and shown through ClassErreur.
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
        /// Hand-built render tree whose sequence numbers must stay constant, unique and increasing
        /// in source order so Blazor can diff renders, with the skipped 20 being allowed. The
        /// MudDialog gets a title fragment, a content fragment with the picker, and an actions
        /// fragment with the Valider button.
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
                // Wider than the date-only dialog to fit the hours and minutes added by the format
                // below.
                content.AddComponentParameter(8, "Width", "220px");
                // Day-first date followed by a 24-hour time, so half past two in the afternoon
                // shows as 14:30 after the date.
                content.AddComponentParameter(9, "Format", "dd/MM/yyyy HH:mm");
                content.AddComponentParameter(10, "EnableMask", true);
                content.AddComponentParameter(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, KeyPressed_DatetimeDebut));
                // Value, ValueChanged and ValueExpression bind m_date both ways. Each change the
                // picker raises assigns m_date, and the re-render triggered through this component
                // sends it back as Value.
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
                    // The id date_deb must match the picker's ID set above, or selectElement
                    // receives an id that no longer matches the picker.
                    child.AddComponentParameter(22, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => { DateTimeFocusHandler(args, "date_deb"); }));
                    child.CloseComponent();
                }));
                // Stores the created picker instance in dt_debut.
                content.AddComponentReferenceCapture(23, reference => { dt_debut = (SfDatePicker<DateTime>)reference; });
                content.CloseComponent();
            }));
            builder.AddAttribute(24, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(25);
                actions.AddComponentParameter(26, "Color", Color.Primary);
                // A click runs Valider and closes the dialog with the current m_date.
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
