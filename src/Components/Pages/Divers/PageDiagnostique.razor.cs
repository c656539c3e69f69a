/*
 * Diagnostics page at "/diagnostique", open only to the listed roles, that lists the results of
 * ErreurDiag.CherCherErreurs in a grid of error labels and OK/KO results. OnInitializedAsync
 * subscribes to navigation changes and starts ChargerPage, which sets the loading flag, fetches
 * the list into m_Erreurs through DataService, and clears the flag; every assignment to the flag
 * re-renders, which shows or hides a full-screen overlay. The "Recharger" chip refetches through
 * ChargerErreur without the overlay. GestionLigne maps each row's result to a CSS class defined in
 * the style block emitted at the end of BuildRenderTree. The first navigation event, or Dispose,
 * runs FermerPage, which unsubscribes and cancels and releases the page's CancellationTokenSource.
 * Failures are caught in each method and shown through ClassErreur.AfficheErreur.
 */
using ClosedXML.Excel;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using Blazored.LocalStorage;
using MudBlazor;
using System.Net.Mail;
using ICSharpCode.SharpZipLib.Zip;
using Ionic.Zip;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;

namespace BraleZo.Siteweb.Components.Pages.Divers
{
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
	[Route("/diagnostique")]
	public class PageDiagnostique : ComponentBase
    {
		#region Injection services circuit

		/// <summary>
		/// The framework injects these before OnInitializedAsync runs. They are declared nullable
		/// and dereferenced with ! where this page uses them.
		/// </summary>
		[Inject] private CircuitStateService? CircuitStateService { get; set; }
		[Inject] private IUpdateService? UpdateService { get; set; }
		[Inject] private IMessageService? MessageService { get; set; }
		[Inject] private PDFService? PDFService { get; set; }
		[Inject] private ODSService? ODSService { get; set; }
		[Inject] private CSVService? CSVService { get; set; }
		[Inject] private ExcelService? ExcelService { get; set; }
		[Inject] private IEmailService? EmailService { get; set; }
		[Inject] private IFileDownloadService? FileDownloadService { get; set; }
		[Inject] private IJSRuntime? JSRuntime { get; set; }
		[Inject] private ProtectedSessionStorage? ProtectedSessionStore { get; set; }
		[Inject] private ISnackbar? Snackbar { get; set; }
		[Inject] private NavigationManager? NavigationManager { get; set; }
		[Inject] private IHttpContextAccessor? HttpContextAccessor { get; set; }
		[Inject] private IDataService? DataService { get; set; }
		[Inject] private IThemeService? ThemeService { get; set; }
		[Inject] private AuthService? AuthService { get; set; }
		[Inject] private UtilisateurService? UtilisateurService { get; set; }
		[Inject] private ParametresService? ParametresService { get; set; }
		[Inject] private IUtilService? UtilService { get; set; }
		[Inject] private IDialogService? DialogService { get; set; }
		[Inject] private ILocalStorageService? LocalStorage { get; set; }
		[Inject] private HttpClient? HttpClient { get; set; }
		[Inject] private CustomAuthenticationStateProvider? CustomAuthenticationStateProvider { get; set; }
		[Inject] private AuthenticationStateProvider? AuthenticationStateProvider { get; set; }
		[Inject] private Syncfusion.Blazor.Popups.SfDialogService? DialogSfService { get; set; }
        /// <summary>
        /// Text of the bold header paragraph in the title grid. The browser tab title comes from
        /// the separate PageTitle literal.
        /// </summary>
        private string m_titre = "DIAGNOSTIQUE";
		/// <summary>
		/// Null until the first load completes, so the first render gives the grid a null Items.
		/// Each load replaces the whole list rather than merging into it.
		/// </summary>
		private List<ErreurDiag>? m_Erreurs;
		#endregion

		#region Gestion affichage biens
		/// <summary>
		/// Owned by the page. FermerPage cancels and disposes it, then sets it back to null.
		/// </summary>
		private CancellationTokenSource? m_cancellationToken;
        private bool m_isloading;
		private bool m_cacher_colonnes = true; 

		/// <summary>
		/// Wraps m_isloading so that every assignment calls StateHasChanged, redrawing the loading
		/// overlay at once without a separate refresh call.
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

        #region Fonctions privées
        /// <summary>
        /// ChargerPage is async void and is not awaited, so initialization returns while the query
        /// is still running. Its errors are caught inside ChargerPage, not by this catch.
        /// </summary>
        protected override async Task OnInitializedAsync()
		{
			try
			{
				await base.OnInitializedAsync();

                // Subscribing here pairs with the unsubscribe in FermerPage. The handler removes
                // itself on the first location change, so later URL changes reach no handler on
                // this page.
                NavigationManager!.LocationChanged += OnLocationChanged;

                ChargerPage();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService!,"Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
			}
		}

		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			try
			{
				if (firstRender)
				{

				}
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService!,"Erreur",ex.ToString(), false, true, false);
			}
		}
	
		/// <summary>
		/// Any URL change closes the page's resources. Because the handler is async void, the catch
		/// keeps exceptions from escaping to the navigation event.
		/// </summary>
		private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService!,"Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Runs the same teardown as a navigation away, so the token source is released whichever
        /// path runs first.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService!,"Erreur",ex.ToString(), false, true, false);
            }
        }

        /// <summary>
        /// Safe to run twice. Removing an event handler that is no longer attached does nothing,
        /// and the token block is skipped once the field is null.
        /// </summary>
        private async void FermerPage()
        {
            try
            {
                NavigationManager!.LocationChanged -= OnLocationChanged;

                if (m_cancellationToken != null)
                {
                    try
                    {
                        // Cancels only if cancellation has not been requested yet. An
                        // ObjectDisposedException from a source already disposed elsewhere is
                        // swallowed, so disposal and nulling still happen.
                        if (!m_cancellationToken.IsCancellationRequested)
                            if (!m_cancellationToken.Token.IsCancellationRequested)
                                m_cancellationToken.Cancel();
                    }
                    catch (ObjectDisposedException) { }

                    m_cancellationToken.Dispose();

					// Clearing the field keeps a second FermerPage call from disposing the same
					// source again.
					m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService!,"Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
            }
        }

		private async void ChargerPage()
		{
			// Setting the flag through the property re-renders right away, so the overlay appears
			// before the query starts.
			m_isLoading = true;

			try
			{
				m_isLoading = true;
				
				// The awaited list replaces m_Erreurs. No explicit StateHasChanged follows,
				// because the finally block's flag reset re-renders and shows the new rows.
				m_Erreurs = await ErreurDiag.CherCherErreurs(DataService!, DialogService!);
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService!,"Erreur",ex.ToString(), false, true, false);
			}
			finally
			{
				// Runs on success and on failure, so the overlay never stays up after an error.
				// The setter's re-render also displays whatever m_Erreurs now holds.
				m_isLoading = false;
			}
		}

		/// <summary>
		/// Reload path for the "Recharger" chip. It leaves the loading flag untouched, so no
		/// overlay is shown, and it calls StateHasChanged itself to display the new list.
		/// </summary>
		private async void ChargerErreur()
		{
			try
			{
				m_Erreurs = await ErreurDiag.CherCherErreurs(DataService!, DialogService!);
				StateHasChanged();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService!,"Erreur",ex.ToString(), false, true, false);
			}
		}
        #endregion

        #region Fonctions MudDataGrid
        /// <summary>
        /// Row class callback for the grid, returning a CSS class name defined in the closing style
        /// block. The comparison is exact and case-sensitive: "KO" gives a red row, "OK" a green
        /// one, and "ok", null or any other value gives an empty string, which adds no class.
        /// </summary>
        private string GestionLigne(ErreurDiag ecriture, int index)
		{
			try
			{
				if (ecriture.Resultat == "KO")
					return "KO";
				else if (ecriture.Resultat == "OK")
					return "OK";
				else
					return string.Empty;
			}
			catch (Exception ex)
			{
				// The method is synchronous and returns a string, so the error dialog task is
				// discarded rather than awaited, and the row falls back to no extra class.
				_ = ClassErreur.AfficheErreur(DialogService!, "Erreur", ex.ToString(), false, true, false);
				return string.Empty;
			}
		}
		#endregion

		#region Diff centr cli

		private async Task DiffCentrCli()
		{

		}

		#endregion

		#region Génération fichiers

		#region Imprimer fichiers

		private async Task ExportVersCSVExcel(Boolean csv)
		{

		}

		private async Task ExportVersPDF()
		{

		}

		public async Task<Byte[]?> GenerateTableau_Grandlivre_PDFAsync(string nom_fichier,List<EcritureData> donnees, Boolean afficher_solde = false)
		{
			try
			{
				using (MemoryStream stream = new MemoryStream())
				{
					Byte[]? document = stream.ToArray();

					return document;
				}
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService!,"Erreur", ex.ToString(), false, true, false);
				return null;
			}
		}
		#endregion

		#region Envoyer fichiers

		private async Task EnvoyerMail(List<(Byte[] fichier, String contentType, String filename)> fichiers, List<String>? liste_destinataires = null)
		{

		}
		#endregion

        #endregion

		#region Affichage

		/// <summary>
		/// Builds the UI by hand with fixed sequence numbers, which the renderer uses to match
		/// elements between renders. Numbers keep increasing through the nested RenderFragment
		/// lambdas so that each call site stays unique.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<PageTitle>(0);
			// Sets the browser tab title through the PageTitle component.
			builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(titre => titre.AddContent(2, "Diagnostique")));
			builder.CloseComponent();
			builder.AddMarkupContent(3, "\r\n\r\n");

			// Outer container with the shared padding class. It is closed by the last CloseElement
			// before the overlay block.
			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", Constantes.m_padding_normal);

			// The "rowElement" div holds the three menus and the title grid and is closed just
			// before the grid container opens.
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "id", "rowElement");

			// Menu des écarts centralisateur clients
			builder.OpenComponent<MudMenu>(8);
			// This menu opens on left click. Its activator chip is wrapped in a link that opens
			// "/diff_cli_centr" in a new browser tab.
			builder.AddComponentParameter(9, "ActivationEvent", MouseEvent.LeftClick);
			builder.AddComponentParameter(10, "AnchorOrigin", Origin.BottomCenter);
			builder.AddComponentParameter(11, "TransformOrigin", Origin.TopCenter);
			builder.AddComponentParameter(12, "Dense", true);
			builder.AddComponentParameter(13, "ActivatorContent", (RenderFragment)(activateur =>
			{
				activateur.OpenElement(14, "a");
				activateur.AddAttribute(15, "href", "/diff_cli_centr");
				activateur.AddAttribute(16, "target", "_blank");
				activateur.OpenComponent<MudChip<string>>(17);
				activateur.AddComponentParameter(18, "Variant", (Variant?)Variant.Filled);
				activateur.AddComponentParameter(19, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
				activateur.AddComponentParameter(20, "Class", "background-theme texte-color-theme");
				activateur.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DiffCentrCli));
				activateur.AddComponentParameter(22, "ChildContent", (RenderFragment)(texte => texte.AddContent(23, "Diffs centralisateur clients")));
				activateur.CloseComponent();
				activateur.CloseElement();
			}));
			builder.CloseComponent();
			builder.AddMarkupContent(24, "\r\n\r\n        ");

			// Menu des éditions
			builder.OpenComponent<MudMenu>(25);
			// The editions menu opens on mouse hover rather than on click.
			builder.AddComponentParameter(26, "ActivationEvent", MouseEvent.MouseOver);
			builder.AddComponentParameter(27, "AnchorOrigin", Origin.BottomCenter);
			builder.AddComponentParameter(28, "TransformOrigin", Origin.TopCenter);
			builder.AddComponentParameter(29, "Dense", true);
			builder.AddComponentParameter(30, "ActivatorContent", (RenderFragment)(activateur =>
			{
				activateur.OpenComponent<MudChip<string>>(31);
				activateur.AddComponentParameter(32, "Icon", "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>");
				activateur.AddComponentParameter(33, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
				activateur.AddComponentParameter(34, "Class", "background-theme texte-color-theme");
				activateur.AddComponentParameter(35, "ChildContent", (RenderFragment)(texte => texte.AddContent(36, "Editions")));
				activateur.CloseComponent();
			}));
			builder.AddComponentParameter(37, "ChildContent", (RenderFragment)(menu =>
			{
				menu.OpenComponent<MudMenuItem>(38);
				menu.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportVersPDF));
				menu.AddComponentParameter(40, "ChildContent", (RenderFragment)(texte => texte.AddContent(41, "Imprimer (F1)")));
				menu.CloseComponent();
				menu.AddMarkupContent(42, "\r\n                ");

				menu.OpenComponent<MudMenuItem>(43);
				// The boolean passed to ExportVersCSVExcel selects the format, matching the item
				// labels: false for Excel here, true for CSV in the next item.
				menu.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportVersCSVExcel(false)));
				menu.AddComponentParameter(45, "ChildContent", (RenderFragment)(texte => texte.AddContent(46, "Exporter vers Excel")));
				menu.CloseComponent();
				menu.AddMarkupContent(47, "\r\n                ");

				menu.OpenComponent<MudMenuItem>(48);
				menu.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportVersCSVExcel(true)));
				menu.AddComponentParameter(50, "ChildContent", (RenderFragment)(texte => texte.AddContent(51, "Exporter vers CSV")));
				menu.CloseComponent();
			}));
			builder.CloseComponent();
			builder.AddMarkupContent(52, "\r\n        ");

			// Rechargement des erreurs
			builder.OpenComponent<MudMenu>(53);
			builder.AddComponentParameter(54, "ActivationEvent", MouseEvent.LeftClick);
			builder.AddComponentParameter(55, "AnchorOrigin", Origin.BottomCenter);
			builder.AddComponentParameter(56, "TransformOrigin", Origin.TopCenter);
			builder.AddComponentParameter(57, "Dense", true);
			builder.AddComponentParameter(58, "ActivatorContent", (RenderFragment)(activateur =>
			{
				activateur.OpenComponent<MudChip<string>>(59);
				activateur.AddComponentParameter(60, "Variant", (Variant?)Variant.Filled);
				activateur.AddComponentParameter(61, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>");
				activateur.AddComponentParameter(62, "Color", (MudBlazor.Color?)MudBlazor.Color.Primary);
				activateur.AddComponentParameter(63, "Class", "background-theme texte-color-theme");
				// The lambda wraps the async void ChargerErreur as the chip's click callback.
				activateur.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChargerErreur()));
				activateur.AddComponentParameter(65, "ChildContent", (RenderFragment)(texte => texte.AddContent(66, "Recharger")));
				activateur.CloseComponent();
			}));
			builder.CloseComponent();
			// Markup that inserts a separator div between the menus and the title grid.
			builder.AddMarkupContent(67, "\r\n\r\n        <div class=\"separator\"></div> \r\n\r\n        ");

			// Titre
			builder.OpenComponent<MudGrid>(68);
			builder.AddComponentParameter(69, "Spacing", 0);
			builder.AddComponentParameter(70, "Class", "align-content-center");
			builder.AddComponentParameter(71, "ChildContent", (RenderFragment)(grille =>
			{
				grille.OpenComponent<MudItem>(72);
				grille.AddComponentParameter(73, "sm", 12);
				grille.AddComponentParameter(74, "ChildContent", (RenderFragment)(item =>
				{
					item.OpenElement(75, "p");
					item.AddAttribute(76, "class", "fw-bold");
					item.AddContent(77, m_titre);
					item.CloseElement();
				}));
				grille.CloseComponent();
			}));
			builder.CloseComponent();

			builder.CloseElement();
			builder.AddMarkupContent(78, "\r\n\r\n    ");

			// Grille des erreurs
			builder.OpenElement(79, "div");
			builder.AddAttribute(80, "id", "gridContainer");
			builder.AddAttribute(81, "style", "display: flex; flex-direction: column;");

			builder.OpenComponent<MudDataGrid<ErreurDiag>>(82);
			// The cast lets the nullable list be passed as the grid's item source, including while
			// it is still null before the first load.
			builder.AddComponentParameter(83, "Items", (IEnumerable<ErreurDiag>?)m_Erreurs);
			builder.AddComponentParameter(84, "Hover", true);
			builder.AddComponentParameter(85, "RowClass", "cursor-pointer");
			builder.AddComponentParameter(86, "Bordered", true);
			builder.AddComponentParameter(87, "Dense", true);
			// Each row's class comes from GestionLigne, which produces the KO/OK coloring.
			builder.AddComponentParameter(88, "RowClassFunc", new Func<ErreurDiag, int, string>((item, index) => GestionLigne(item, index)));
			builder.AddComponentParameter(89, "Class", "custom-datagrid");
			// Virtualized rendering with a fixed header. While virtualized rows are being fetched,
			// RowLoadingContent stands in for them.
			builder.AddComponentParameter(90, "Virtualize", true);
			builder.AddComponentParameter(91, "Filterable", true);
			builder.AddComponentParameter(92, "FixedHeader", true);
			builder.AddComponentParameter(93, "Style", "margin-top : 10px;");
			// Column widths follow the order of the two PropertyColumns below: 90% for the error
			// label and 10% for the result.
			builder.AddComponentParameter(94, "ColGroup", (RenderFragment)(colonnes =>
				colonnes.AddMarkupContent(95, "<col style=\"width: 90%;\">\r\n                <col style=\"width: 10%;\">")));
			builder.AddComponentParameter(96, "Columns", (RenderFragment)(colonnes =>
			{
				colonnes.OpenComponent<PropertyColumn<ErreurDiag, string>>(97);
				// Shows ErreurDiag.Libelle left-aligned under "Erreur", with per-column filtering
				// switched off.
				colonnes.AddComponentParameter(98, "Property", (System.Linq.Expressions.Expression<Func<ErreurDiag, string>>)(x => x.Libelle));
				colonnes.AddComponentParameter(99, "Title", "Erreur");
				colonnes.AddComponentParameter(100, "Filterable", false);
				colonnes.AddComponentParameter(101, "HeaderStyle", "text-align:center;");
				colonnes.AddComponentParameter(102, "CellStyle", "text-align:left;");
				colonnes.CloseComponent();
				colonnes.AddMarkupContent(103, "\r\n                ");

				colonnes.OpenComponent<PropertyColumn<ErreurDiag, string>>(104);
				// Shows ErreurDiag.Resultat centered under "Résultat". This is the same value
				// GestionLigne uses to color the row.
				colonnes.AddComponentParameter(105, "Property", (System.Linq.Expressions.Expression<Func<ErreurDiag, string>>)(x => x.Resultat));
				colonnes.AddComponentParameter(106, "Title", "Résultat");
				colonnes.AddComponentParameter(107, "Filterable", false);
				colonnes.AddComponentParameter(108, "HeaderStyle", "text-align:center;");
				colonnes.AddComponentParameter(109, "CellStyle", "text-align:center;");
				colonnes.CloseComponent();
			}));
			builder.AddComponentParameter(110, "RowLoadingContent", (RenderFragment)(chargement =>
				chargement.AddMarkupContent(111, "<tr class=\"mud-table-row\"><td class=\"mud-table-cell\" colspan=\"1000\">\r\n                        Chargement...\r\n                    </td></tr>")));
			builder.CloseComponent();

			// Closes the "gridContainer" div, and the next call closes the outer padded div opened
			// first.
			builder.CloseElement();
			builder.CloseElement();

			// Voile de chargement
			if (m_isLoading)
			{
				// Overlay drawn only while m_isLoading is true. It is fixed, full-screen and
				// semi-transparent at z-index 1000, so it sits above the page and blocks clicks
				// until the load finishes.
				builder.OpenElement(112, "div");
				builder.AddAttribute(113, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
				builder.OpenComponent<MudProgressCircular>(114);
				builder.AddComponentParameter(115, "Color", MudBlazor.Color.Secondary);
				builder.AddComponentParameter(116, "Indeterminate", true);
				builder.CloseComponent();
				builder.CloseElement();
			}

			// Page-local styles. The "KO" and "OK" classes use !important so that the row colors
			// returned by GestionLigne win over other cell styling.
			builder.AddMarkupContent(117, "<style>\r\n    h1 {\r\n        color: black;\r\n        text-align: center;\r\n    }\r\n\r\n    .KO {\r\n        background-color: red !important;\r\n        color: black !important;\r\n    }\r\n\r\n    .OK {\r\n        background-color: #8efa8a !important;\r\n        color: black !important;\r\n    }\r\n\r\n    .text-right {\r\n        text-align: right;\r\n    }\r\n\r\n    @media (max-width: 600px) {\r\n        .text-right {\r\n            text-align: left !important;\r\n        }\r\n    }\r\n\r\n    .MaMudDatePicker {\r\n        min-width: 135px;\r\n    }\r\n\r\n</style>");
		}

		#endregion

    }
}
