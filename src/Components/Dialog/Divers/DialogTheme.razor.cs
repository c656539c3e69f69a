/*
 * Backs a dialog where the user picks theme colours held in ThemeService and saves them to their
 * user record. Valider closes the dialog with an Ok result and then calls envoieCouleur.
 * envoieCouleur turns the background and text hex colours into packed RGB integers through
 * HexVersRgbInt and updates the current user's row inside a DataService transaction.
 * changeTexteCouleur switches the text colour between black and white. The component subscribes to
 * navigation changes on initialization, and leaving the page or disposing it runs FermerPage,
 * which unsubscribes and cancels and releases the cancellation token source.
 */
#nullable disable
using Blazored.LocalStorage;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Popups;

using Serilog;
using System.Globalization;
using System.Net.Http.Headers;
using ILogger = Serilog.ILogger;

namespace BraleZo.Siteweb.Components.Dialog.Divers
{
    public partial class DialogTheme : ComponentBase, IDisposable
    {
        /// <summary>
        /// Cancelled, disposed and set to null by FermerPage; the null check there means a later
        /// call leaves it alone.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;
        /// <summary>
        /// Backing field for m_isLoading; assign through the property so the UI re-renders.
        /// </summary>
        private bool m_isloading;

        // INJECTIONS _________________________________________________________
        [Inject] ISnackbar Snackbar { get; set; }
        [Inject] IThemeService ThemeService { get; set; }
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
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; }
        [Inject] private IDataService DataService { get; set; }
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
        // INJECTIONS _________________________________________________________

        [CascadingParameter] MudDialogInstance MudDialog { get; set; }

        /// <summary>
        /// The setter calls StateHasChanged so any loading indicator updates at once; it must run
        /// on the renderer's context, as StateHasChanged requires.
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

        protected async override Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // Removed again in FermerPage; while subscribed, the NavigationManager holds a
                // reference to this dialog and calls its handler on every navigation.
                NavigationManager.LocationChanged += OnLocationChanged;
                // ChargerPage is async void and is not awaited, so initialization continues
                // without waiting for it.
                ChargerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
            }

        }

        protected async override Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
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
        /// Any navigation while the dialog is open triggers the same cleanup as disposal.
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
        /// Runs the same cleanup as a navigation; a second run does nothing harmful because
        /// removing an absent handler has no effect and the token source is already null by then.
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

        private async void FermerPage()
        {
            try
            {
                // Removing a handler that is not subscribed has no effect on a .NET event, so
                // repeated calls leave the event unchanged.
                NavigationManager.LocationChanged -= OnLocationChanged;

                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Checks both the source and its token before cancelling; an
                        // ObjectDisposedException from a source already disposed is swallowed so
                        // the disposal and nulling below still run.
                        if (!m_cancellationToken.IsCancellationRequested && !m_cancellationToken.Token.IsCancellationRequested)
                            m_cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException) { }

                    m_cancellationToken.Dispose();
                    // Null marks the source as released, so a later FermerPage skips this block.
                    m_cancellationToken = null;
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
                // The finally clears the flag even if the loading code throws, so the page never
                // stays in the loading state.
                m_isLoading = false;
            }


        }

        /// <summary>
        /// Chooses the opposite of the current text colour: when TextBlanc is true ChangeTexteNoir
        /// is picked, otherwise ChangeTexteBlanc, and the chosen delegate is then invoked once.
        /// </summary>
        private void changeTexteCouleur()
        {
            Action changementTexteCouleur;
            
            if(ThemeService.TextBlanc)
                changementTexteCouleur =  ThemeService.ChangeTexteNoir;
            else
                changementTexteCouleur = ThemeService.ChangeTexteBlanc;

            changementTexteCouleur();

        }

        public async Task Valider()
        {
            try
            {

                // The dialog is closed before the colours are saved, so the caller receives its Ok
                // result without waiting for the database write.
                MudDialog.Close(DialogResult.Ok(true));

                // envoieCouleur catches and displays its own errors, so they do not reach the
                // catch below and the next line runs after it in either case.
                await envoieCouleur();
                Snackbar.Add("Votre couleur a bien été enregistrer", Severity.Success);

                Snackbar.Configuration.PositionClass = "mud-snackbar-location-bottom-end";

            }
            catch (Exception ex) 
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);

            }
            

        }

        // convertie du hex à un int
        private async Task<int> HexVersRgbInt(string hex)
        {
            // Accepts an optional leading '#' followed by exactly six hex digits; null, blank, a
            // wrong length or non-hex digits (int.Parse throws) show an error dialog and yield 0,
            // which is also the value of black "#000000".
            try
            {
                // Vérification du hex
                if (string.IsNullOrWhiteSpace(hex))
                    throw new ArgumentException("La valeur hexadécimale est vide ou nulle.");

                // enlève le # si il le faut
                if (hex.StartsWith("#"))
                    hex = hex.Substring(1);


                // vérifie que le hex comporte 6 chiffres
                if (hex.Length != 6)
                    throw new ArgumentException("La couleur hexadécimale doit comporter 6 chiffres.");

                // obtient les valeurs de chaque composante de la couleur
                int r = int.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                // Worked example: "#1E90FF" loses its '#', giving r = 0x1E = 30, g = 0x90 = 144, b
                // = 0xFF = 255, and the result (30 << 16) | (144 << 8) | 255 = 1966080 + 36864 +
                // 255 = 2003199.
                int g = int.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                int b = int.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);

                // envoie l'int 
                return (r << 16) | (g << 8) | b;
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }

            // Reached only after an error was caught and displayed.
            return 0;
            
   
        }

        private async Task envoieCouleur()
        {
            try
            {
                // Both colours are converted before the transaction opens; a colour that fails to
                // convert is displayed as an error and written as 0 rather than stopping the
                // update.
                int rgbInt = await HexVersRgbInt(ThemeService.Couleur);
                int rgbInt_couleur_texte = await HexVersRgbInt(ThemeService.Couleur_texte);

                // The named parameters are filled from the anonymous object passed to
                // ExecuteAsync, and only the row matching the current user's util_site_id is
                // changed.
                string sql_commande_update = @"UPDATE utilisateur_siteweb SET util_coul2 = @Couleur, util_coul2_texte = @Couleur_texte
                                           WHERE util_site_id = @ID";

                try
                {
                    await DataService.BeginTransactionAsync();

                    // The command runs in the transaction held in
                    // DataService.m_currentTransaction, which BeginTransactionAsync opened just
                    // before.
                    await DataService.ExecuteAsync(sql_commande_update, new { Couleur = rgbInt, Couleur_texte = rgbInt_couleur_texte, ID = UtilisateurService.utilisateur.util_site_id }, DataService.m_currentTransaction);

                    DataService.CommitTransaction();
                }
                catch (Exception ex)
                {
                    // A failure in begin, execute or commit is rolled back here and then shown;
                    // the outer catch covers anything thrown before this block.
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
            }
            
        }

    }
}
