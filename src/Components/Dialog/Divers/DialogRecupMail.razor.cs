/*
 * Shows a modal dialog that gathers a list of email addresses and hands them back to whoever
 * opened it. The render tree shows the description, a text field whose typed text is kept in
 * emailInput, and one chip per collected address. Pressing Enter or clicking the field's adornment
 * runs AddEmail, which checks the text through EmailService before appending it to emails, and
 * closing a chip removes that address. OK first adds whatever is still typed, then closes the
 * dialog with the list as its Ok result; Annuler cancels it. Exceptions in the handlers are shown
 * in an error dialog through ClassErreur.
 */
using System;
using System.Collections.Generic;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Popups;
using Blazored.LocalStorage;
using System.Net.Http;

namespace BraleZo.Siteweb.Components.Dialog.Divers
{
    public class DialogRecupMail : ComponentBase
    {
        private const string PersonIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0 2c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>";

        /// <summary>
        /// Filled by the reference capture in the render tree, so it stays null until the first
        /// render; AddEmail uses it after each successful add.
        /// </summary>
        private MudTextField<string> inputFieldMail_Ref { get; set; }

        /// <summary>
        /// Cascaded by MudBlazor's dialog host; Cancel and Submit close the dialog through it, so
        /// the component only works when it is opened as a dialog.
        /// </summary>
        [CascadingParameter]
        private MudDialogInstance MudDialog { get; set; }
        /// <summary>
        /// Text set by the caller when opening the dialog and shown in bold above the input.
        /// </summary>
        [Parameter]
        public string Description { get; set; }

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
        private ILocalStorageService LocalStorage { get; set; }
        [Inject]
        private HttpClient HttpClient { get; set; }
        [Inject]
        private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject]
        private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject]
        private SfDialogService DialogSfService { get; set; }


        // Liste pour stocker les adresses email
        public List<string> emails { get; set; } = new List<string>();
        /// <summary>
        /// Current text of the field, kept in sync by the ValueChanged callback; because Immediate
        /// is true it updates on each keystroke, so AddEmail sees what is typed even before the
        /// field loses focus.
        /// </summary>
        private string emailInput { get; set; }

        /// <summary>
        /// Hand-built render tree: each sequence number must stay fixed and unique for its position
        /// so Blazor's diff can match frames between renders, so new elements need fresh numbers
        /// rather than a renumbering.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "TitleClass", "background-theme texte-color-theme");
            builder.AddAttribute(2, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenElement(3, "p");
                content.AddAttribute(4, "class", "fw-bold");
                content.AddContent(5, Description);
                content.CloseElement();
                content.AddMarkupContent(6, "\r\n        ");
                content.OpenComponent<MudForm>(7);
                content.AddAttribute(8, "ChildContent", (RenderFragment)(form =>
                {
                    form.OpenComponent<MudTextField<string>>(9);
                    form.AddComponentParameter(10, "Label", "Email");
                    form.AddComponentParameter(11, "Immediate", true);
                    form.AddComponentParameter(12, "Adornment", Adornment.Start);
                    form.AddComponentParameter(13, "AdornmentIcon", PersonIcon);
                    form.AddComponentParameter(14, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddEmail));
                    form.AddComponentParameter(15, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
                    // Value and ValueChanged form a two-way binding, so clearing emailInput in
                    // AddEmail empties the field on the next render.
                    form.AddComponentParameter(16, "Value", emailInput);
                    form.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { emailInput = value; }));
                    form.AddComponentReferenceCapture(18, value => inputFieldMail_Ref = (MudTextField<string>)value);
                    form.CloseComponent();
                    form.AddMarkupContent(19, "\r\n            ");
                    form.OpenComponent<MudChipSet<string>>(20);
                    form.AddComponentParameter(21, "ChipVariant", "ChipVariant.Outlined");
                    form.AddAttribute(22, "ChildContent", (RenderFragment)(chips =>
                    {
                        // Emits one chip per address; emails holds no duplicates, so removing by
                        // text later drops exactly that chip's entry.
                        foreach (string email in emails)
                        {
                            chips.OpenComponent<MudChip<string>>(23);
                            chips.AddComponentParameter(24, "Text", email);
                            // The chip being closed is passed in, and RemoveEmail uses its Text to
                            // find the address.
                            chips.AddComponentParameter(25, "OnClose", EventCallback.Factory.Create<MudChip<string>>(this, (MudChip<string> chip) => { RemoveEmail(chip); }));
                            chips.CloseComponent();
                        }
                    }));
                    form.CloseComponent();
                }));
                content.CloseComponent();
            }));
            builder.AddAttribute(26, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(27);
                actions.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, "Annuler")));
                actions.CloseComponent();
                actions.AddMarkupContent(31, "\r\n        ");
                actions.OpenComponent<MudButton>(32);
                actions.AddComponentParameter(33, "Color", Color.Primary);
                actions.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
                actions.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, "OK")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private async void AddEmail()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(emailInput) && !emails.Contains(emailInput))
                {
                    // Validation basique de l'adresse email
                    if (!EmailService.AdresseMailValide(emailInput))
                    {
                        // An invalid address is not added and stays in the field so the user can
                        // correct it.
                        Snackbar.Add($"Adresse email invalide: {emailInput}", Severity.Error);
                        Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                        return;
                    }
                    emails.Add(emailInput);
                    // Turning off TextUpdateSuppression lets the field take a value set from code
                    // even while it has focus, so the cleared emailInput really shows as an empty
                    // field.
                    inputFieldMail_Ref.TextUpdateSuppression = false;
                    emailInput = string.Empty;
                    // Requests a render so that the new chip and the emptied field both appear.
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                // The full exception text is shown in a dialog instead of leaving this void
                // handler.
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Only the Enter key adds the current text; any other key just goes on into the field.
        /// </summary>
        private async void HandleKeyDown(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    AddEmail();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void RemoveEmail(MudChip<string> emailChip)
        {
            try
            {
                // List.Remove returns false when the text is absent, so closing a chip whose
                // address is already gone changes nothing.
                emails.Remove(emailChip.Text);
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        private async void Cancel()
        {
            try
            {
                // Closes with a cancelled result, so the caller gets no list.
                MudDialog.Cancel();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        private async void Submit()
        {
            try
            {
                AddEmail();
                // The Ok result carries the emails list object itself as its data.
                MudDialog.Close(DialogResult.Ok(emails));
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
    }
}
