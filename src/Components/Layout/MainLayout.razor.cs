/*
 * Builds the site's shared page frame in code: the component hosts for dialogs, popovers and
 * snackbars, a top navigation bar that depends on sign-in and policies, the routed page body, a
 * lost-connection banner, and a style block filled with the user's theme colours. During
 * initialisation it subscribes to circuit, navigation, theme and user events so the frame
 * re-renders when any of them changes. After the first render it loads company settings and, if
 * the cash-register feature is on, the day's register and the open registers that fill the Caisses
 * menu. Menu links open in a new tab, and a right-click on one offers to open it in the current
 * tab through two small browser functions. Dispose removes the navigation, theme and user
 * handlers.
 */
namespace BraleZo.Siteweb.Components.Layout
{
	using Blazored.LocalStorage;
	using BraleZo.Siteweb.Classe.Caisses;
	using BraleZo.Siteweb.Classe.Divers;
	using BraleZo.Siteweb.Components.Dialog.Divers;
	using BraleZo.Siteweb.Components.Pages.Divers;
	using BraleZo.Siteweb.Providers;
	using BraleZo.Siteweb.Services;
	using Microsoft.AspNetCore.Authorization;
	using Microsoft.AspNetCore.Components;
	using Microsoft.AspNetCore.Components.Authorization;
	using Microsoft.AspNetCore.Components.Forms;
	using Microsoft.AspNetCore.Components.Rendering;
	using Microsoft.AspNetCore.Components.Routing;
	using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
	using Microsoft.AspNetCore.Components.Web;
	using Microsoft.AspNetCore.Http;
	using Microsoft.Extensions.Configuration;
	using Microsoft.JSInterop;
	using MudBlazor;
	using Syncfusion.Blazor.Popups;
	using System;
	using System.Collections.Generic;
	using System.Net.Http;
	using System.Threading.Tasks;

	/// <summary>
	/// The whole layout is produced by BuildRenderTree and its helpers rather than by markup. Each
	/// helper opens its own region, so the sequence numbers inside one helper never clash with
	/// those of its caller.
	/// </summary>
	public class MainLayout : LayoutComponentBase, IDisposable
	{
		/// <summary>
		/// Base-relative path of the current page, for example "caisses?option=R". ChargerPage sets
		/// it once after the user service has loaded, and OnLocationChanged updates it on each
		/// navigation.
		/// </summary>
		private string m_currentUrl;
		/// <summary>
		/// Day register shown at the top of the Caisses menu. It stays null until
		/// ChargerPageAfterRender loads it for a signed-in user whose settings enable registers.
		/// </summary>
		private Caisse m_caisse_jour { get; set; }
		/// <summary>
		/// Registers that are not yet closed, loaded together with m_caisse_jour. While it is null
		/// or empty, the Caisses menu shows only its fixed entries.
		/// </summary>
		private List<Caisse> m_liste_caisses_roses { get; set; }

		/// <summary>
		/// Starts as true so that no lost-connection banner appears before the first circuit event.
		/// The CircuitOpened and CircuitClosed handlers set it, and BuildRenderTree reads it.
		/// </summary>
		private bool m_isConnected = true;
		private string m_mode;
		/// <summary>
		/// Href of the link that was right-clicked, as the browser returns it. It is kept until the
		/// next right-click.
		/// </summary>
		private string m_url_selectionne;

		/// <summary>
		/// Set only by ChargerPage, and only while it is still null, so the first layout instance
		/// created in the process stays here.
		/// </summary>
		public static MainLayout Instance { get; private set; }

		/// <summary>
		/// Shared fragment that renders nothing. Every policy-guarded zone uses it for the
		/// NotAuthorized case, so a hidden entry leaves no markup behind.
		/// </summary>
		private static readonly RenderFragment<AuthenticationState> ZoneNonAutorisee = etat => contenu => { };

		/// <summary>
		/// Toggle button that collapses and expands the element with id navbarSupportedContent on
		/// narrow screens. Both the signed-out and the signed-in menus use it.
		/// </summary>
		private const string BoutonMenuReduit = "<button class=\"navbar-toggler custom-toggler\" type=\"button\" data-bs-toggle=\"collapse\" data-bs-target=\"#navbarSupportedContent\" aria-controls=\"navbarSupportedContent\" aria-expanded=\"false\" aria-label=\"Toggle navigation\"><span class=\"navbar-toggler-icon\"></span></button>";

		/// <summary>
		/// Fixed menu for a visitor who is not signed in: the brand, the toggler, a sign-in link
		/// and a settings link. It is emitted as raw markup because nothing in it varies.
		/// </summary>
		private const string MenuNonConnecte = "<nav class=\"navbar navbar-expand-lg background-theme\"><div class=\"container-fluid\"><a class=\"navbar-brand fw-bold texte-color-theme\" href=\"#\">BRALEZO</a>"
			+ BoutonMenuReduit
			+ "<div class=\"collapse navbar-collapse\" id=\"navbarSupportedContent\"><ul class=\"navbar-nav me-auto mb-2 mb-lg-0\">"
			+ "<li class=\"nav-item\"><a class=\"nav-link active texte-color-theme\" aria-current=\"page\" href=\"Account/Login\">SE CONNECTER</a></li>"
			+ "<li class=\"nav-item\"><a class=\"nav-link texte-color-theme\" aria-current=\"page\" href=\"parametre\">PARAMÈTRES</a></li>"
			+ "</ul></div></div></nav>";

		/// <summary>
		/// Submit button of the logout form built in AfficherMenuConnecte.
		/// </summary>
		private const string BoutonDeconnexion = "<button class=\"btn texte-color-theme deco-button\" type=\"submit\"><span class=\"material-symbols-outlined align-middle\">logout</span> <span class=\"align-middle\">Déconnexion</span></button>";

		/// <summary>
		/// Defines two window functions that the component calls by name through JSRuntime.
		/// preventContextMenu adds a document listener that cancels the next contextmenu event
		/// only, because the { once: true } option removes the listener after one call.
		/// getLinkHrefAtPosition climbs from the element under the given point to the nearest
		/// enclosing A element and returns its href, or an empty string when there is none.
		/// </summary>
		private const string ScriptMenuContextuel = @"<script>
    // Empêche l'affichage du menu contextuel par défaut lors d'un clic droit
    window.preventContextMenu = function () {
        document.addEventListener(""contextmenu"", function (event) {
            event.preventDefault();
        }, { once: true });
    };

    // Récupérer l'URL du lien à la position du clic
    window.getLinkHrefAtPosition = function (x, y) {
        let element = document.elementFromPoint(x, y);
        while (element && element.tagName !== ""A"") {
            element = element.parentElement;
        }
        return element ? element.href : """";
    };
</script>";

		#region Injections de dépendances
		[Inject] private IConfiguration Configuration { get; set; }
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
    [Inject] private SfDialogService DialogSfService { get; set; }

		#endregion

		/// <summary>
		/// Méthode de base MainLayout qui est appelée automatiquement au chargement la page .razor
		/// Le bind de valeurs n'est pas encore rempli
		/// </summary>
		protected override async Task OnInitializedAsync()
		{
			try
			{
				// Attendre la fin de la méthode de base
				await base.OnInitializedAsync();
				// Init le circuit switch ainsi que la methode OnLocationChanged pour la gestion du menu
				CircuitStateService.CircuitOpened += () => { m_isConnected = true; StateHasChanged(); };
				CircuitStateService.CircuitClosed += () => { m_isConnected = false; StateHasChanged(); };
				// Until FermerPage removes it, every navigation updates m_currentUrl and
				// re-renders the navbar.
				NavigationManager.LocationChanged += OnLocationChanged;
				// A theme change re-renders the layout, which rebuilds the style block in
				// AjouterStyles with the new colours.
				ThemeService.OnChange += StateHasChanged;
				UtilisateurService.OnChange += StateHasChanged;
				// ChargerPage is async void, so this call returns at its first await.
				// Initialisation does not wait for the user service, and any error from it is
				// reported inside ChargerPage rather than by the catch below.
				ChargerPage();
			}
			// Gestion des erreurs
			catch (Exception ex)
			{
				// Failures are shown in a dialog instead of being rethrown, so a failed
				// initialisation still leaves the layout on screen.
				await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false);
			}
		}

		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			try
			{
				// Work that calls JavaScript can run only after the first render, when the browser
				// side exists. Later renders skip it, so settings and registers are loaded once
				// per layout instance.
				if (firstRender)
				{
					// This is async void as well, so OnAfterRenderAsync finishes at once and
					// ChargerPageAfterRender re-renders the layout by itself when its loading is
					// done.
					ChargerPageAfterRender();
				}
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false);
			}
		}

		/// <summary>
		/// Permet de garder l'url en mémoire pour remplir la mainlayout dans le navbar
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
		{
			try
			{
				// Gérer l'affichage de la navbar selon l'état de l'utilisateur a chaque changement d'url
				m_currentUrl = NavigationManager.ToBaseRelativePath(e.Location);
				// Re-render the navbar; the location, theme and user handlers stay attached.
				await InvokeAsync(StateHasChanged);
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false);
			}
		}

		/// <summary>
		/// Méthode obligatoire car le formulaire peut être fermé à tout moment
		/// </summary>
		public async void Dispose()
		{
			try
			{
				// FermerPage is async void, so Dispose does not wait for it. Its own catch handles
				// any failure while the handlers are removed.
				FermerPage();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false);
			}
		}

		/// <summary>
		/// Fermer la page
		/// </summary>
		private async void FermerPage()
		{
			try
			{
				NavigationManager.LocationChanged -= OnLocationChanged;
				ThemeService.OnChange -= StateHasChanged;
				UtilisateurService.OnChange -= StateHasChanged;
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false);
			}
		}

		/// <summary>
		/// Chargement de la page
		/// </summary>
		private async void ChargerPage()
		{
			try
			{
				// Instance is replaced only while it is null, so later layout instances never
				// overwrite the first one.
				if (Instance == null)
					Instance = this;
				// Récupère l'url puis les datasources et quand c'est chargé, on lance StateHasChanged
				await UtilisateurService.InitAsync();
				UtilisateurService.OnChange += StateHasChanged;
				// The URL is read after InitAsync, so it reflects the page the user is on once the
				// user data is ready.
				m_currentUrl = NavigationManager.ToBaseRelativePath(NavigationManager.Uri);
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false);
			}
		}

		/// <summary>
		/// Méthode appelée une fois que le rendu de la page mainlayout est complet
		/// </summary>
		private async void ChargerPageAfterRender()
		{
			try
			{
				// Appeler la fonction JavaScript pour empêcher l'affichage du menu contextuel
				await JSRuntime.InvokeVoidAsync("preventContextMenu");
				// A visitor who is not signed in gets no settings or registers. The layout still
				// re-renders below.
				if (UtilisateurService.EstConnecte)
				{
					// The company settings are kept in a static field, reloaded like ParamsDivers on
					// every first render, so a user reads those of the database the site points at.
					// Récupération paramétrage de la société de l'utilisateur connecté
					await Parametrage.RecupParametrage(DataService, DialogService);
					await ParamsDivers.ChargerParamsDivers(DataService, DialogService);
					// Registers are loaded unless the setting is exactly "N". When the settings
					// are null, both register fields stay null and the Caisses menu shows only its
					// fixed entries.
					if (Parametrage.m_parametrage != null && Parametrage.m_parametrage.Param_caisse != "N")
					{
						// Si la caisse est utilisée (a minima, N1, jour et mensuel)
						m_caisse_jour = await Caisse.RecupererCaisseJour(DataService, DialogService);
						m_liste_caisses_roses = await Caisse.RecupererCaissesRoses(DataService, DialogService);
					}
				}
				// Despatch l'evenement onstatehaschanged - rechargement de la page mainlayout (nécessaire ici)
				StateHasChanged();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false);
			}
		}

		/// <summary>
		/// Lance le dialog permettant de changer la couleur du thème (couleur principale et de texte) et de les stocker en base (avec l'user actuel)
		/// </summary>
		private async void DialogThemeUtilisateur()
		{
			await DialogService.ShowAsync<DialogTheme>("Changer la couleur du thème", new MudBlazor.DialogOptions { BackdropClick = false, CloseButton = true });
		}

		/// <summary>
		/// Bound to the oncontextmenu event of every menu link. It finds the href under the pointer
		/// and, after a confirmation, opens it in the current tab instead of the new tab a normal
		/// click would open.
		/// </summary>
		private async Task HandleRightClick(MouseEventArgs e)
		{
			try
			{
				// Appeler la fonction JavaScript pour empêcher l'affichage du menu contextuel
				await JSRuntime.InvokeVoidAsync("preventContextMenu", e.ClientX, e.ClientY);
				// Avoir la valeur du lien sur lequel on a effectué le clic droit
				string url = await JSRuntime.InvokeAsync<string>("getLinkHrefAtPosition", e.ClientX, e.ClientY);
				m_url_selectionne = url;
				// An empty or null href ends the handler without showing a dialog.
				if (!string.IsNullOrEmpty(m_url_selectionne))
				{
					// DialogConfirmation receives its question through its m_message parameter.
					var parameters = new DialogParameters
					{
						{ "m_message", "Voulez-vous ouvrir ce lien dans l'onglet actuel ?"}
					};
					var dialog = DialogService.Show<DialogConfirmation>("Confirmation", parameters);
					var result = await dialog.Result;
					// Vérifier si le résultat du dialogue est vrai
					if (result?.Data is true)
					{
						// forceLoad is false, so the app routes internally without reloading the
						// page.
						NavigationManager.NavigateTo(m_url_selectionne, false);
					}
				}
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false);
			}
		}

		/// <summary>
		/// Construction de la mise en page : fournisseurs de composants, barre de navigation, contenu, scripts et styles
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// The MudBlazor and Syncfusion hosts must be present for the dialogs, popovers and
			// snackbars that DialogService, DialogSfService and Snackbar show from any page.
			builder.OpenComponent<MudThemeProvider>(0);
			builder.CloseComponent();
			builder.OpenComponent<MudPopoverProvider>(1);
			builder.CloseComponent();
			builder.OpenComponent<MudDialogProvider>(2);
			builder.CloseComponent();
			builder.OpenComponent<MudSnackbarProvider>(3);
			builder.CloseComponent();
			builder.OpenComponent<SfDialogProvider>(4);
			builder.CloseComponent();

			// The main-layout class is a full-height flex column (see AjouterStyles), so the page
			// content below fills the space left by the navbar.
			builder.OpenElement(5, "div");
			builder.AddAttribute(6, "class", "main-layout");

			// Barre de navigation
			builder.OpenElement(7, "div");
			builder.AddAttribute(8, "class", "background-theme sticky-top");
			// AuthorizeView picks one of three fragments: the full menu for a signed-in user, the
			// static MenuNonConnecte markup for a visitor, or an empty placeholder while
			// authentication is being checked.
			builder.OpenComponent<AuthorizeView>(9);
			// The authentication state is passed on so that AfficherMenuConnecte can show the user
			// name.
			builder.AddComponentParameter(10, "Authorized", (RenderFragment<AuthenticationState>)(context => navBuilder => AfficherMenuConnecte(navBuilder, context)));
			builder.AddComponentParameter(11, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => navBuilder => navBuilder.AddMarkupContent(0, MenuNonConnecte)));
			builder.AddComponentParameter(12, "Authorizing", (RenderFragment)(navBuilder => navBuilder.AddMarkupContent(0, "<div class=\"navbar-placeholder\"></div>")));
			builder.CloseComponent();
			builder.CloseElement();

			// Contenu de la page
			builder.OpenElement(13, "div");
			builder.AddAttribute(14, "class", "main-content");
			// Shown only after CircuitClosed and removed again by CircuitOpened. The routed page
			// stays rendered under the banner.
			if (!m_isConnected)
			{
				builder.OpenComponent<MudAlert>(15);
				builder.AddComponentParameter(16, "Severity", Severity.Error);
				builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(alertBuilder => alertBuilder.AddContent(0, "Connexion perdue. Reconnexion en cours...")));
				builder.CloseComponent();
			}
			// Body is the routed page that this layout wraps.
			builder.AddContent(18, Body);
			builder.CloseElement();

			// PageUpdateSite is rendered inside the main-layout column, after the page content, on
			// every page.
			builder.OpenComponent<PageUpdateSite>(19);
			builder.CloseComponent();
			builder.CloseElement();

			// The script is emitted as raw markup. The functions it defines are called through
			// JSRuntime by the names preventContextMenu and getLinkHrefAtPosition.
			builder.AddMarkupContent(20, ScriptMenuContextuel);

			// The style block is rebuilt on every render, so colour changes from ThemeService or
			// UtilisateurService appear without a page reload.
			builder.OpenElement(21, "style");
			AjouterStyles(builder);
			builder.CloseElement();
		}

		/// <summary>
		/// Barre de navigation de l'utilisateur connecté
		/// </summary>
		private void AfficherMenuConnecte(RenderTreeBuilder builder, AuthenticationState context)
		{
			builder.OpenElement(0, "nav");
			builder.AddAttribute(1, "class", "navbar navbar-expand-lg background-theme");
			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "container-fluid");
			builder.AddMarkupContent(4, "<a class=\"navbar-brand fw-bold texte-color-theme\" href=\"/accueil\">BRALEZO</a>");
			builder.AddMarkupContent(5, BoutonMenuReduit);
			builder.OpenElement(6, "div");
			builder.AddAttribute(7, "class", "collapse navbar-collapse");
			builder.AddAttribute(8, "id", "navbarSupportedContent");

			builder.OpenElement(9, "ul");
			builder.AddAttribute(10, "class", "navbar-nav me-auto mb-2 mb-lg-0");
			builder.AddMarkupContent(11, "<li class=\"nav-item\"><a class=\"nav-link active texte-color-theme\" aria-current=\"page\" href=\"/accueil\">Accueil</a></li>");
			// Sequence 0 is reused inside the lambda. It builds a separate fragment with its own
			// sequence space.
			AjouterZoneAutorisee(builder, 12, "AccesCaisses", menu => AjouterMenuDeroulant(menu, 0, "Caisses", AfficherMenuCaisses));
			AjouterMenuDeroulant(builder, 13, "Stocks", AfficherMenuStocks);
			AjouterZoneAutorisee(builder, 14, "AccesStats", menu => AjouterMenuDeroulant(menu, 0, "Statistiques", liens => AjouterLien(liens, 0, "/stats_periode_1", "Statistiques ventes par période")));
			AjouterMenuDeroulant(builder, 15, "Comptabilité", AfficherMenuComptabilite);
			AjouterMenuDeroulant(builder, 16, "Divers", AfficherMenuDivers);
			AjouterZoneAutorisee(builder, 17, "AdminOrBraleZoPolicy", menu => AjouterMenuDeroulant(menu, 0, "Debug", AfficherMenuDebug));
			builder.CloseElement();

			// Infos de la société et nom de l'utilisateur
			builder.OpenElement(18, "div");
			builder.AddAttribute(19, "class", "custom-text me-auto mb-2 mb-lg-0");
			builder.OpenElement(20, "div");
			// The company line is rendered only when Societe.Societe_en_cours is set. Its value is
			// read at render time, not loaded here.
			if (Societe.Societe_en_cours != null)
			{
				builder.OpenElement(21, "div");
				builder.OpenElement(22, "span");
				builder.AddAttribute(23, "class", "infos-societe");
				// Produces text such as "raison sociale - nom courant", with the two names
				// separated by a hyphen.
				builder.AddContent(24, Societe.Societe_en_cours.Soc_raison_sociale);
				builder.AddContent(25, " - ");
				builder.AddContent(26, Societe.Societe_en_cours.Soc_Nom_Courant);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.OpenElement(27, "div");
			builder.OpenElement(28, "span");
			builder.AddAttribute(29, "class", "infos-utilisateur");
			// If Identity is null, the span is left empty instead of throwing.
			builder.AddContent(30, context.User.Identity?.Name);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			// Déconnexion
			builder.OpenElement(31, "form");
			builder.AddAttribute(32, "class", "d-flex");
			// The logout is a normal HTML form post to the server endpoint, not a Blazor event.
			// AntiforgeryToken adds the hidden token field that the endpoint can validate.
			builder.AddAttribute(33, "action", "/api/account/logout_user");
			builder.AddAttribute(34, "method", "post");
			// Given as a string, this becomes a plain onsubmit attribute, so the browser runs
			// window.logoutManuel() before the form posts.
			builder.AddAttribute(35, "onsubmit", "window.logoutManuel()");
			builder.OpenComponent<AntiforgeryToken>(36);
			builder.CloseComponent();
			builder.AddMarkupContent(37, BoutonDeconnexion);
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();
		}

		/// <summary>
		/// Contenu du menu des caisses (caisse du jour, caisses non cloturées, autres)
		/// </summary>
		private void AfficherMenuCaisses(RenderTreeBuilder builder)
		{
			// An id of 0 or below counts as "no day register", so the section is left out.
			if (m_caisse_jour != null && m_caisse_jour.Cais_id > 0)
			{
				AjouterSeparateur(builder, 0, "Caisse du jour " + m_caisse_jour.Cais_id.ToString() + " du " + m_caisse_jour.Cais_fin.ToShortDateString(), true);
				AjouterLien(builder, 1, "/visuventes?caisse=" + m_caisse_jour.Cais_id.ToString(), "Visualisation des Ventes");
			}
			if (m_liste_caisses_roses != null && m_liste_caisses_roses.Count > 0)
			{
				AjouterSeparateur(builder, 2, "Caisse(s) non cloturée(s)", true);
				// Below 7 open registers, each one gets its own separator and link. For example, 3
				// open registers give 3 titled separators and 3 links. With 7 or more, the menu
				// shows a single link to the filtered register list instead.
				if (m_liste_caisses_roses.Count < 7)
				{
					// Sequences 3 and 4 repeat on every pass, in the same way as a loop in Razor
					// markup. The renderer matches these entries by their position.
					foreach (Caisse caisse in m_liste_caisses_roses)
					{
						AjouterSeparateur(builder, 3, "Caisse " + caisse.Cais_id.ToString() + " du " + caisse.Cais_fin.ToShortDateString(), true);
						AjouterLien(builder, 4, "/visuventes?caisse=" + caisse.Cais_id.ToString(), "Visualisation des Ventes");
					}
				}
				else
				{
					AjouterLien(builder, 5, "/caisses?option=R", "Caisses non cloturées");
				}
			}
			// Everything from here on appears whether or not any registers were loaded.
			AjouterSeparateur(builder, 6, "Caisses cloturées", true);
			AjouterLien(builder, 7, "/caisses", "Caisses cloturées");
			AjouterSeparateur(builder, 8, "Autres...", true);
			AjouterLien(builder, 9, "/versements", "Liste versements en banque");
			AjouterLien(builder, 10, "/visuventes?type=S", "Liste comptes société");
		}

		/// <summary>
		/// Contenu du menu des stocks
		/// </summary>
		private void AfficherMenuStocks(RenderTreeBuilder builder)
		{
			AjouterSeparateur(builder, 0, "ARTICLES", false);
			AjouterLien(builder, 1, "/fiche_article", "Fiche article");
			AjouterSeparateur(builder, 2, "STOCKS", false);
			AjouterZoneAutorisee(builder, 3, "", liens => AjouterLien(liens, 0, "/saisie_achat", "Entrées en stock"));
			AjouterZoneAutorisee(builder, 4, "", liens => AjouterLien(liens, 0, "/factures_achat?mode=F", "Voir factures d'achat"));
		}

		/// <summary>
		/// Contenu du menu de comptabilité
		/// </summary>
		private void AfficherMenuComptabilite(RenderTreeBuilder builder)
		{
			AjouterSeparateur(builder, 0, "SAISIES COMPTABLES", false);
			AjouterZoneAutorisee(builder, 1, "AccesCompta", liens => AjouterLien(liens, 0, "/saisie_comptable", "Saisie Comptable"));
			AjouterZoneAutorisee(builder, 2, "", liens => AjouterLien(liens, 0, "/saisie_fg_immo", "Saisie FGS / Immos"));
			AjouterZoneAutorisee(builder, 3, "", liens => AjouterLien(liens, 0, "/saisie_reglement", "Saisie règlement"));
			AjouterZoneAutorisee(builder, 4, "", liens => AjouterLien(liens, 0, "/importation_fichier_csv", "Importation fichier compta"));
			AjouterZoneAutorisee(builder, 5, "", liens => AjouterLien(liens, 0, "/validation_ecritures", "Validation des écritures"));

			AjouterSeparateur(builder, 6, "VISUALISATIONS D'ECRITURES", false);
			// One guarded zone holds three links, numbered 0 to 2 inside their own fragment.
			AjouterZoneAutorisee(builder, 7, "", liens =>
			{
				AjouterLien(liens, 0, "/visu_compte_sf", "Voir comptes généraux");
				AjouterLien(liens, 1, "/visu_compte_sf?mode=F", "Voir comptes fournisseurs");
				AjouterLien(liens, 2, "/visu_compte_sf?mode=C", "Voir comptes clients");
			});
			AjouterLien(builder, 8, "/visu_journal_sf", "Voir un journal");
			AjouterZoneAutorisee(builder, 9, "", liens => AjouterLien(liens, 0, "/recherche_ecriture", "Recherche écriture"));
			AjouterZoneAutorisee(builder, 10, "", liens => AjouterLien(liens, 0, "/ecritures_par_journaux", "Tableau écritures par journal"));

			AjouterSeparateur(builder, 11, "BANQUES", false);
			AjouterZoneAutorisee(builder, 12, "", liens => AjouterLien(liens, 0, "/pointage_banque", "Pointage bancaire"));
			AjouterZoneAutorisee(builder, 13, "", liens => AjouterLien(liens, 0, "/importation_fichier_banque", "Importation fichier banque"));

			AjouterSeparateur(builder, 14, "TVA", false);
			AjouterZoneAutorisee(builder, 15, "", liens => AjouterLien(liens, 0, "/declaration_tva", "Déclaration de TVA"));
			AjouterZoneAutorisee(builder, 16, "", liens => AjouterLien(liens, 0, "/ca_taux_tva", "Chiffre d'affaire par taux de TVA"));

			AjouterSeparateur(builder, 17, "EDITIONS COMPTABLES", false);
			AjouterZoneAutorisee(builder, 18, "", liens => AjouterLien(liens, 0, "/balance", "Balance"));
			AjouterZoneAutorisee(builder, 19, "", liens => AjouterLien(liens, 0, "/grandlivreformat", "Grand livre"));
			AjouterZoneAutorisee(builder, 20, "", liens => AjouterLien(liens, 0, "/grandlivre", "Journaux / Grand livre brut"));
			AjouterZoneAutorisee(builder, 21, "", liens => AjouterLien(liens, 0, "/fec", "Fichier FEC"));
			AjouterZoneAutorisee(builder, 22, "", liens => AjouterLien(liens, 0, "/visu_immos", "Immobilisations"));
		}

		/// <summary>
		/// Contenu du menu divers
		/// </summary>
		private void AfficherMenuDivers(RenderTreeBuilder builder)
		{
			builder.OpenElement(0, "li");
			builder.OpenElement(1, "a");
			builder.AddAttribute(2, "class", "dropdown-item");
			// EventCallback.Factory.Create binds the click to this component, so the component
			// re-renders after DialogThemeUtilisateur is called.
			builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DialogThemeUtilisateur));
			builder.AddContent(4, "Changer la couleur utilisateur");
			builder.CloseElement();
			builder.CloseElement();
			AjouterLien(builder, 5, "/diagnostique", "Diagnostique");
		}

		/// <summary>
		/// Contenu du menu de debug
		/// </summary>
		private void AfficherMenuDebug(RenderTreeBuilder builder)
		{
			AjouterLien(builder, 0, "/parametre", "Paramètres");
			AjouterLien(builder, 1, "/requetes", "Requête SQL");
		}

		/// <summary>
		/// Ajoute un menu déroulant de la barre de navigation
		/// </summary>
		private static void AjouterMenuDeroulant(RenderTreeBuilder builder, int sequence, string titre, RenderFragment contenu)
		{
			// The region isolates sequence numbers 0 to 11, so callers can add several dropdowns
			// with the same internal numbers.
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "li");
			builder.AddAttribute(1, "class", "nav-item dropdown");
			builder.OpenElement(2, "a");
			builder.AddAttribute(3, "class", "nav-link dropdown-toggle");
			// The "#" href lets the anchor act as a button. data-bs-toggle asks Bootstrap's script
			// to open the menu on click.
			builder.AddAttribute(4, "href", "#");
			builder.AddAttribute(5, "role", "button");
			builder.AddAttribute(6, "data-bs-toggle", "dropdown");
			builder.AddAttribute(7, "aria-expanded", "false");
			builder.AddContent(8, titre);
			builder.CloseElement();
			builder.OpenElement(9, "ul");
			builder.AddAttribute(10, "class", "dropdown-menu");
			builder.AddContent(11, contenu);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// Affiche le contenu uniquement si l'utilisateur respecte la policy
		/// </summary>
		private static void AjouterZoneAutorisee(RenderTreeBuilder builder, int sequence, string policy, RenderFragment contenu)
		{
			builder.OpenRegion(sequence);
			builder.OpenComponent<AuthorizeView>(0);
			builder.AddComponentParameter(1, "Policy", policy);
			// The authentication state is ignored. The same content fragment is rendered whenever
			// the policy check succeeds.
			builder.AddComponentParameter(2, "Authorized", (RenderFragment<AuthenticationState>)(etat => contenu));
			builder.AddComponentParameter(3, "NotAuthorized", ZoneNonAutorisee);
			builder.CloseComponent();
			builder.CloseRegion();
		}

		/// <summary>
		/// Ajoute une ligne de séparation titrée dans un menu déroulant
		/// </summary>
		private static void AjouterSeparateur(RenderTreeBuilder builder, int sequence, string texte, bool large)
		{
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "li");
			builder.OpenElement(1, "hr");
			builder.AddAttribute(2, "class", "dropdown-divider");
			// Wide separators get a width attribute of 400. The others take their width from the
			// CSS only.
			if (large)
				builder.AddAttribute(3, "width", "400");
			builder.AddAttribute(4, "data-content", texte);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// Ajoute un lien s'ouvrant dans un nouvel onglet, avec gestion du clic droit
		/// </summary>
		private void AjouterLien(RenderTreeBuilder builder, int sequence, string url, string libelle)
		{
			builder.OpenRegion(sequence);
			builder.OpenElement(0, "li");
			// The handler is attached to the li rather than the anchor. HandleRightClick finds the
			// actual href from the pointer position.
			builder.AddAttribute(1, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, HandleRightClick));
			builder.OpenElement(2, "a");
			builder.AddAttribute(3, "class", "dropdown-item");
			builder.AddAttribute(4, "href", url);
			builder.AddAttribute(5, "target", "_blank");
			builder.AddContent(6, libelle);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseRegion();
		}

		/// <summary>
		/// Styles globaux du site, selon le thème de l'utilisateur
		/// Les éléments pairs sont du CSS, les éléments impairs des valeurs du thème
		/// </summary>
		private void AjouterStyles(RenderTreeBuilder builder)
		{
			// The even entries must all be strings because of the cast in the loop, and the array
			// must keep alternating. Inserting a value without the CSS that follows it would shift
			// every later entry onto the wrong branch.
			object[] segments =
			{
				@"
    p { margin: 0 !important; }

    .container-bralezo .row {
        margin: 0 !important;
        --bs-gutter-x: 0 !important;
        --bs-gutter-y: 0 !important;
    }

    .padding-normale { padding: 5px !important; }

    .couleur-erreur { color: red; }

    .container-bralezo {
        background: ", ThemeService.m_couleur_deg_1,
				@";
        background: -moz-linear-gradient(170deg, ", ThemeService.m_couleur_deg_1,
				" 0%, ", ThemeService.m_couleur_deg_2,
				@" 100%);
        background: -webkit-linear-gradient(170deg, ", ThemeService.m_couleur_deg_1,
				" 0%, ", ThemeService.m_couleur_deg_2,
				@" 100%);
        background: linear-gradient(170deg, ", ThemeService.m_couleur_deg_1,
				" 0%, ", ThemeService.m_couleur_deg_2,
				@" 100%);
        filter: progid:DXImageTransform.Microsoft.gradient(startColorstr='", ThemeService.m_couleur_deg_1,
				"', endColorstr='", ThemeService.m_couleur_deg_2,
				@"', GradientType=1);
        border-radius: 5px;
        padding: 5px;
        box-shadow: rgba(0, 0, 0, 0.18) 0px 2px 4px;
        font-size: ", Constantes.m_font_size_normal,
				@";
    }

    .custom-context-menu {
        font-size: ", Constantes.m_font_size_normal,
				@";
        position: absolute;
        background-color: white;
        border: 1px solid #ccc;
        box-shadow: 2px 2px 5px rgba(0, 0, 0, 0.2);
        z-index: 1000;
        padding: 5px 0;
    }

    .menu-item {
        padding: 5px 10px;
        cursor: pointer;
    }

    .menu-item:hover {
        background-color: #f0f0f0;
    }

    .mud-chip {
        margin: 0px 05px 0px 5px !important;
    }

    .custom-datagrid {
        border-radius: 15px;
        box-shadow: 0 4px 6px rgba(0, 0, 0, 0.1);
    }

    .custom-datagrid .mud-table-container {
        border-radius: 15px;
    }

    .mud-dialog .mud-dialog-actions {
        justify-content: space-evenly;
    }

    .mud-data-grid .mud-table-head .column-header {
        font-size: 1.3em;
    }

    .mud-data-grid .mud-table-head {
        background-color: ", ThemeService.Couleur,
				@" !important;
    }

    .mud-data-grid .mud-table-cell {
        font-size: 1.1em;
    }

    .mud-data-grid .mud-table-cell .column-header {
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .mud-table-sort-label {
        color: ", ThemeService.Couleur_texte,
				@" !important;
        font-size: 1.5rem;
    }

    .mud-table-sticky-header * .mud-table-root .mud-table-head * .mud-table-cell {
        background-color: ", ThemeService.Couleur,
				@" !important;
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .selected {
        background-color: ", Constantes.Couleur_ligne_selection,
				@" !important;
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .selected .mud-input {
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .lettrage {
        background-color: #ff7f50;
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .lettrage .mud-input {
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .mud-table-root .mud-table-body .mud-table-cell {
        color: inherit;
    }

    @media (hover: hover) and (pointer: fine) {
        .mud-table-hover .mud-table-container .mud-table-root .mud-table-body .mud-table-row:hover {
        }
    }

    .background-theme {
        background-color: ", ThemeService.Couleur,
				@" !important;
    }

    .texte-color-theme {
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .texte-color-theme-background {
        color: ", ThemeService.Couleur,
				@" !important;
    }

    .btn-theme {
        background-color: ", ThemeService.Couleur,
				@" !important;
        color: ", ThemeService.Couleur_texte,
				@" !important;
        border-radius: 5px;
        padding: 5px 10px 5px 10px;
        box-shadow: rgba(0, 0, 0, 0.24) 0px 3px 8px;
    }

    .btn-theme:hover {
        background-color: ", ThemeService.Couleur_texte,
				@" !important;
        color: ", ThemeService.Couleur,
				@" !important;
    }

    .btn-theme .mud-icon-root {
        margin-right: 10px;
    }

    .scale-15 {
        -ms-transform: scale(1.5);
        -moz-transform: scale(1.5);
        -webkit-transform: scale(1.5);
        -o-transform: scale(1.5);
    }

    .separator {
        clear: both;
        margin: ", Constantes.m_marge_normale_valeur,
				@";
    }

    .sans-stepper {
        -webkit-appearance: none;
        -moz-appearance: textfield;
    }

    .sans-stepper::-webkit-inner-spin-button,
    .sans-stepper::-webkit-outer-spin-button {
        -webkit-appearance: none;
        margin: 0;
    }

    #gridContainer {
        margin-top: ", Constantes.m_marge_normale_valeur,
				@";
    }

    .e-grid {
        -webkit-box-shadow: 0px 0px 20px 0px rgba(106,106,106,0.4);
        box-shadow: 0px 0px 20px 0px rgba(106,106,106,0.4);
        border: none;
        border-collapse: collapse;
        border-radius: ", Constantes.m_border_radius,
				" ", Constantes.m_border_radius,
				@" 0px 0px;
        font-size: ", Constantes.m_font_size_normal,
				@" !important;
    }

    .e-gridcontent {
        border-radius: 0px 0px ", Constantes.m_border_radius,
				" ", Constantes.m_border_radius,
				@";
    }

    .e-grid .e-headercell {
        background-color: ", ThemeService.Couleur,
				@" !important;
        color: ", ThemeService.Couleur_texte,
				@";
        height: 30px !important;
    }

    .e-grid .e-headercelldiv {
        font-size: 20px;
        align-content: center;
    }

    .e-grid .e-gridheader {
        padding-right: 0px !important;
        border-radius: ", Constantes.m_border_radius,
				" ", Constantes.m_border_radius,
				@" 0px 0px;
    }

    .e-grid .e-headercontent {
        background-color: ", ThemeService.Couleur,
				@" !important;
    }

    .e-grid .e-toolbar {
        border-radius: ", Constantes.m_border_radius,
				" ", Constantes.m_border_radius,
				@" 0px 0px;
    }

    .e-icon-filter {
        color: ", ThemeService.Couleur_texte,
				@";
    }

    .e-grid .e-rowcell.e-selectionbackground {
        background: rgb(255,212,132);
        background: -moz-linear-gradient(180deg, rgba(255,212,132,1) 0%, rgba(255,165,0,1) 50%, rgba(255,211,129,1) 100%);
        background: -webkit-linear-gradient(180deg, rgba(255,212,132,1) 0%, rgba(255,165,0,1) 50%, rgba(255,211,129,1) 100%);
        background: linear-gradient(180deg, rgba(255,212,132,1) 0%, rgba(255,165,0,1) 50%, rgba(255,211,129,1) 100%);
        filter: progid:DXImageTransform.Microsoft.gradient(startColorstr=""#ffd484"",endColorstr=""#ffd381"",GradientType=1);
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .e-grid .e-rowcell {
        font-size: ", Constantes.m_font_size_grid,
				@";
    }

    .e-grid .e-focused:not(.e-menu-item):not(.e-editedbatchcell) {
        box-shadow: none;
    }

    .e-grid td.e-updatedtd {
        background-color: transparent;
        color: black;
    }

    .e-grid .e-frozencontent .e-rowcell {
        background-color: inherit !important;
        color: inherit !important;
    }

    .e-grid .e-movablecontent .e-rowcell {
        background-color: inherit !important;
    }

    .e-grid .e-leftfreeze, .e-grid .e-rightfreeze {
        background-color: inherit !important;
    }

    .e-grid .e-frozenheadercell {
        background-color: ", ThemeService.Couleur,
				@" !important;
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .e-btn {
        font-size: 16px;
        font-weight: normal;
        border: none;
    }

    .e-dropdownbase {
        -webkit-box-shadow: 0px 0px 20px 0px rgba(106,106,106,0.4);
        box-shadow: 0px 0px 20px 0px rgba(106,106,106,0.4);
    }

    .e-dropdownbase .e-list-item.e-item-focus, .e-dropdownbase .e-list-item.e-active, .e-dropdownbase .e-list-item.e-active.e-hover, .e-dropdownbase .e-list-item.e-hover {
        background-color: ", Constantes.Couleur_ligne_selection,
				@";
    }

    .e-dropdownbase .e-list-item, .e-dropdownbase .e-list-item.e-item-focus {
        font-size: ", Constantes.m_font_size_normal,
				@";
    }

    .e-ddl.e-input-group.e-control-wrapper .e-input {
        font-size: ", Constantes.m_font_size_normal,
				@";
    }

    .e-input-group.e-control-wrapper .e-input[disabled] {
        font-size: ", Constantes.m_font_size_normal,
				@";
    }

    .e-dialog .e-dlg-header-content {
        background-color: ", ThemeService.Couleur,
				@";
        color: ", ThemeService.Couleur_texte,
				@" !important;
        border-radius: ", Constantes.m_border_radius,
				" ", Constantes.m_border_radius,
				@" 0px 0px;
    }

    .e-dialog .e-dlg-header {
        color: ", ThemeService.Couleur_texte,
				@" !important;
        font-size: 20px;
    }

    .e-popup.e-popup-open.e-dialog {
        border-radius: ", Constantes.m_border_radius,
				@";
    }

    .e-dialog .e-dlg-header-content + .e-dlg-content {
        font-size: 20px;
        margin-top: 10px;
    }

    .e-dlg-content {
        white-space: pre-wrap;
    }

    .e-footer-content .e-btn.e-primary.e-flat:not([DISABLED]) {
        background-color: ", ThemeService.Couleur,
				@" !important;
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .custom-dialog-css .e-dialog-content {
        white-space: pre-line;
    }

    .e-tooltip-wrap .e-tip-content {
        font-size: ", Constantes.m_font_size_normal,
				@";
    }

    .e-input-group input.e-input, .e-input-group.e-control-wrapper input.e-input {
        font-size: ", Constantes.m_font_size_normal,
				@";
    }

    .e-toolbar .e-toolbar-item {
        background-color: ", ThemeService.Couleur,
				@" !important;
        color: ", ThemeService.Couleur_texte,
				@" !important;
        font-size: ", Constantes.m_font_size_normal,
				@";
        border-radius: 5px;
        margin: 5px;
    }

    .e-toolbar .e-toolbar-item .e-tbar-btn .e-tbar-btn-text {
        background-color: ", ThemeService.Couleur,
				@" !important;
        color: ", ThemeService.Couleur_texte,
				@" !important;
        font-size: ", Constantes.m_font_size_normal,
				@";
        border-radius: 5px;
    }

    .e-toolbar .e-toolbar-item .e-tbar-btn:hover {
        background: ", ThemeService.Couleur,
				@" !important;
        border-color: ", ThemeService.Couleur,
				@" !important;
        border-style: solid;
        border-width: 1px;
        border-radius: 5px;
        color: ", ThemeService.Couleur_texte,
				@" !important;
        font-weight: bold;
    }

    .e-accordion {
        font-size: ", Constantes.m_font_size_normal,
				@";
        border: none !important;
        background: transparent;
    }

    .e-acrdn-header {
        background-color: ", ThemeService.Couleur,
				@" !important;
    }

    .e-acrdn-header-content {
        font-size: ", Constantes.m_font_size_normal,
				@";
        color: ", ThemeService.Couleur_texte,
				@" !important;
        margin-left: 40px;
    }

    .e-accordion .e-acrdn-item .e-acrdn-panel .e-acrdn-content {
        padding: 0px;
    }

    .e-accordion .e-acrdn-item .e-acrdn-header .e-toggle-icon {
        left: 20px !important;
    }

    .e-accordion .e-acrdn-item .e-acrdn-header .e-toggle-icon .e-icons {
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .e-accordion .e-acrdn-item.e-selected.e-select.e-active {
        background: transparent;
    }

    .e-accordion .e-acrdn-item.e-select .e-acrdn-panel .e-acrdn-content {
        background: transparent;
        border-bottom: none !important;
    }

    .main-layout {
        display: flex;
        flex-direction: column;
        height: 100vh;
    }

    .main-content {
        flex: 1;
    }

    .sticky-top {
        z-index: 1000 !important;
    }

    .navbar-brand::after {
        content: ""v ", UpdateService.m_currentVersion,
				@""";
        font-size: 10px;
    }

    .navbar-nav .nav-link {
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .navbar-toggler {
        padding: var(--bs-navbar-toggler-padding-y) var(--bs-navbar-toggler-padding-x);
        font-size: var(--bs-navbar-toggler-font-size);
        line-height: 1;
        background-color: transparent;
        border: var(--bs-border-width) solid ", ThemeService.Couleur_texte,
				@" !important;
        border-radius: var(--bs-navbar-toggler-border-radius);
        transition: var(--bs-navbar-toggler-transition);
    }

    .custom-toggler .navbar-toggler-icon {
        background-image: url( ""data:image/svg+xml;charset=utf8,%3Csvg viewBox='0 0 32 32' xmlns='http://www.w3.org/2000/svg'%3E%3Cpath stroke='rgba(", ThemeService.Couleur_texte_color.R,
				", ", ThemeService.Couleur_texte_color.G,
				", ", ThemeService.Couleur_texte_color.B,
				@", 0.8)' stroke-width='2' stroke-linecap='round' stroke-miterlimit='10' d='M4 8h24M4 16h24M4 24h24'/%3E%3C/svg%3E"");
    }

    .dropend .dropdown-toggle {
        color: ", ThemeService.Couleur,
				@";
        margin-left: 1em;
    }

    .dropdown-item:hover {
        cursor: pointer;
        background-color: ", ThemeService.Couleur,
				@";
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .dropdown .dropdown-menu {
        display: none;
    }

    .dropdown:hover > .dropdown-menu,
    .dropend:hover > .dropdown-menu {
        display: block;
        margin-left: 0.125em;
    }

    @media screen and (min-width: 769px) {
        .dropend:hover > .dropdown-menu {
            position: absolute;
            top: 0;
            left: 100%;
        }

        .dropend .dropdown-toggle {
            margin-left: 0.5em;
        }
    }

    @media only screen and (max-width: 991px) {
        .deco-button {
            margin-left: auto;
        }
    }

    .dropdown-divider {
        margin: 0 auto;
        border: 0;
        line-height: 1em;
        position: relative;
        text-align: center;
        height: 1.5em;
        font-size: 14px;
    }

    .dropdown-divider::before {
        content: """";
        background: gray;
        position: absolute;
        left: 0;
        top: 50%;
        width: 100%;
        height: 1px;
    }

    .dropdown-divider::after {
        content: attr(data-content);
        position: relative;
        padding: 0 7px;
        line-height: 1.5em;
        color: gray;
        background-color: white;
    }

    .custom-text {
        color: ", ThemeService.Couleur_texte,
				@" !important;
        font-weight: bold;
        font-size: 1.2em;
        text-align: center;
    }

    .deco-button {
        border: 2px solid ", ThemeService.Couleur_texte,
				@" !important;
        color: ", ThemeService.Couleur_texte,
				@" !important;
    }

    .deco-button:not(:disabled):hover {
        transform: scale(1.05);
    }
"
			};

			// The index doubles as the sequence number. For example, entry 0 is the CSS up to
			// "background: ", entry 1 is m_couleur_deg_1 and entry 2 resumes the CSS. The count
			// stays the same from one render to the next.
			for (int i = 0; i < segments.Length; i++)
			{
				// CSS fragments go in as raw markup so that quotes and selectors are kept as
				// written. Values go through AddContent, which renders them as encoded text.
				if (i % 2 == 0)
					builder.AddMarkupContent(i, (string)segments[i]);
				else
					builder.AddContent(i, segments[i]);
			}
		}
	}
}
