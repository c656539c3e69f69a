/*
 * Shows the list of entry guides (GuideSaisie) in a Syncfusion grid inside a MudBlazor dialog and
 * returns the guide the user picks as the dialog result. Users whose level is 2 or lower can also
 * create, edit or delete guides and save a new row order. On startup the list is loaded into
 * m_Liste, JavaScript key events are registered after the first render, and arrow and Enter keys
 * then come back through the [JSInvokable] methods, which share m_index_ligne_selection with the
 * grid. Closing by Cancel, navigation or Dispose goes through FermerPage, which cancels the
 * pending query token and unregisters the key events.
 */
using ClassErreur = BraleZo.Siteweb.Services.ClassErreur;



using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Services;
using BraleZo.Siteweb.Providers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Utilities;
using Syncfusion.Blazor.CircularGauge;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Notifications;
using Syncfusion.Blazor.Popups;
using Syncfusion.XlsIO;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Common;
using System.Dynamic;
using System.Linq.Expressions;
using System.Transactions;
using Microsoft.AspNetCore.Authorization;
using System.ComponentModel.Design;
using Microsoft.Extensions.Options;
using Syncfusion.Blazor.PivotView.Internal;
using static BraleZo.Siteweb.Classe.Divers.Constantes;
using Microsoft.Data.SqlClient;
using Microsoft.Data.SqlClient.DataClassification;

namespace BraleZo.Siteweb.Components.Dialog.Compta.Saisie
{
	public partial class DialogListeGuideSaisie : ComponentBase, IDisposable
	{

		#region  - Variables globales du composant - 


		#region  - services injectés dans la page -  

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

		/// <summary>
		/// Dialog instance from the MudBlazor host; Valider closes it with the chosen guide and
		/// Cancel closes it with a cancelled result.
		/// </summary>
		[CascadingParameter]
		MudDialogInstance MudDialog { get; set; }

		[Inject]
		private IDialogService DialogService { get; set; }

		[Inject]
		private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }

		[Inject]
		private System.Net.Http.HttpClient HttpClient { get; set; }

		[Inject]
		private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }

		[Inject]
		private Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider AuthenticationStateProvider { get; set; }

		[Inject]
		private SfDialogService DialogSfService { get; set; }
		#endregion


		// pour l'utilisation de la searchbar
		private CancellationTokenSource m_cancellationToken = null;
		private MudTextField<string> MudRecherche;
		/// <summary>
		/// Focused at the end of RecupGuidesSaisie when it is set.
		/// </summary>
		private SfTextBox? m_recherche_textBoxRef;
		/// <summary>
		/// Guide handed back by Valider; set by a double-click or taken from the grid's current
		/// selection.
		/// </summary>
		private GuideSaisie m_guide_selectionne;
		private bool m_readOnly;
		private bool _editTriggerRowClick = false;
		private bool m_isCellEditMode;
		private string m_Erreur;
		private short? m_util_id = null;
		/// <summary>
		/// Set to true by ModifierOrdre; EnregistrerOrdre sets it back to false in its finally
		/// block, whether the save worked or not.
		/// </summary>
		private bool m_autoriser_edition_ordre = false;
		private IEnumerable<GuideSaisie> m_GuidesSaisie = new List<GuideSaisie>();


		/// <summary>
		/// Holds a case-insensitive "contains" filter on Gs_libelle while the search text is not
		/// blank, and null otherwise.
		/// </summary>
		private Query m_searchQuery { get; set; }
		private string m_searchString;
		private bool m_isloading = false; // pour affichier le spinner (rond chargement)
		/// <summary>
		/// The setter calls StateHasChanged so the spinner appears or disappears at once.
		/// </summary>
		private bool m_isLoading
		{
			get { return m_isloading; }
			set
			{
				m_isloading = value;
				StateHasChanged();
			}
		}
		/// <summary>
		/// Last key name sent from JavaScript through OnKeyDown.
		/// </summary>
		public string pressedKey { get; set; } // pour la touche de clavier
		/// <summary>
		/// Search box that receives focus after the first render, after each arrow-key move and
		/// after each debounced search.
		/// </summary>
		private SfTextBox? m_search_textBox { get; set; } // searchBox nouvelle façon
		/// <summary>
		/// Grid data source; it is replaced by GuideSaisie.Liste_GuideSaisie_static after a load or
		/// a delete.
		/// </summary>
		IEnumerable<GuideSaisie> m_Liste = new List<GuideSaisie>();
		private SfGrid<GuideSaisie> m_grid;
		/// <summary>
		/// A new source is made for each keystroke, and the previous one is cancelled so that its
		/// pending delay in UpdateGridSelectionAsync is aborted.
		/// </summary>
		private CancellationTokenSource m_searchBar_CancellationTokenSource;
		/// <summary>
		/// Passed to the JavaScript "registerKeyEvents" function so the script can call the
		/// [JSInvokable] methods; it is created in InitKeyboardEvents and disposed in
		/// DisableKeyboardEvents.
		/// </summary>
		private DotNetObjectReference<DialogListeGuideSaisie> m_dotNetHelper;
		List<string> m_events = new();
		/// <summary>
		/// Index of the selected row within the grid's current view records, or -1 before any row
		/// is selected; the arrow handlers move it by one.
		/// </summary>
		int m_index_ligne_selection = -1;
		/// <summary>
		/// Guarded by _lock: while one arrow handler is still awaiting the grid, a second key press
		/// returns at once instead of moving the selection twice.
		/// </summary>
		private bool isSelecting = false;
		private WhereFilter m_ColumnPredicate = new WhereFilter();
		private List<WhereFilter> Predicate = new List<WhereFilter>();
		private readonly object _lock = new object();
		#endregion




		#region  - initialisation et fermeture de la page - 

		/// <summary>
		/// ChargerPage runs without being awaited, so initialization ends before the list arrives
		/// and the grid fills in once m_Liste is set.
		/// </summary>
		protected override async Task OnInitializedAsync()
		{
			try
			{
				await base.OnInitializedAsync();
				NavigationManager.LocationChanged += OnLocationChanged; // Abonnement à NavigationManager.LocationChanged

				ChargerPage();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
			}
		}

		/// <summary>
		/// Runs only on the first render: it registers the key events, then waits 100 ms before
		/// focusing the search box.
		/// </summary>
		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			try
			{
				if (!firstRender)
					return;

				await InitKeyboardEvents();

				await Task.Delay(100);
				await m_search_textBox.FocusAsync();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}
		/// <summary>
		/// Any navigation away closes the component's resources through FermerPage.
		/// </summary>
		private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
		{
			try
			{
				FermerPage();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
			}
		}

		/// <summary>
		/// FermerPage can run more than once, through Cancel, navigation and then Dispose; on the
		/// second pass the token is already null and the event removal does nothing.
		/// </summary>
		public async void Dispose()
		{
			try
			{
				FermerPage();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		private async void FermerPage()
		{
			try
			{
				NavigationManager.LocationChanged -= OnLocationChanged; // Désabonnement de NavigationManager.LocationChanged

				// The source may already be disposed, because EnregistrerOrdre disposes it in a
				// using block and keeps the reference. The ObjectDisposedException is ignored in
				// that case, and the field is cleared so that later calls skip this block.
				if (m_cancellationToken != null)
				{
					try
					{
						if (!m_cancellationToken.IsCancellationRequested)
						{
							if (!m_cancellationToken.Token.IsCancellationRequested)
							{
								m_cancellationToken.Cancel();
							}
						}
					}
					catch (ObjectDisposedException)
					{
					}
					// terminer les processus sql en cours pour ce composant
					m_cancellationToken.Dispose();
					m_cancellationToken = null;
				}


				// Removes the JavaScript key handlers and releases m_dotNetHelper.
				await DisableKeyboardEvents();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
			}
		}

		/// <summary>
		/// Turns the spinner on for the whole load and turns it off in finally, even when
		/// RecupGuidesSaisie fails.
		/// </summary>
		private async void ChargerPage()
		{
			m_isLoading = true;

			try
			{
				await RecupGuidesSaisie();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
			finally
			{
				m_isLoading = false;
			}
		}
		#endregion


		
		#region - Actions boutons -
		

		/// <summary>
		/// FermerPage runs before the dialog is cancelled, so the JavaScript handlers are removed
		/// before the component goes away.
		/// </summary>
		private async void Cancel()
		{
			try
			{
				FermerPage();
				MudDialog.Cancel();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}

		}

		/// <summary>
		/// Only raises the flag that allows the order to be edited; EnregistrerOrdre lowers it
		/// again.
		/// </summary>
		private async void ModifierOrdre()
		{
			try
			{
				m_autoriser_edition_ordre = true;
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		/// <summary>
		/// Writes each guide's Gs_ordre inside one transaction. On an empty list it returns at
		/// once, and the finally block still clears the edit flag.
		/// </summary>
		private async void EnregistrerOrdre()
		{
			try
			{
				if (m_Liste == null || m_Liste.Count() <= 0)
				{
					return;
				}

				// Ends any cell edit still in progress so the last typed order value is stored in
				// m_Liste before the update loop reads it.
				await m_grid.EndEditAsync();

				// ouverture transaction
				m_cancellationToken = new CancellationTokenSource();
				// The timeout covers the whole loop, not each single UPDATE.
				m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

				using (m_cancellationToken)
				{
					await DataService.BeginTransactionAsync();

					foreach (var guide in m_Liste)
					{
						// The placeholders @Gs_ordre and @Gs_id match the property names of the
						// anonymous object below.
						var query = "UPDATE guide_saisie SET gs_ordre = @Gs_ordre WHERE gs_id = @Gs_id";
						var parameters = new
						{
							guide.Gs_ordre,
							guide.Gs_id
						};

						try
						{
							var rowsAffected = await DataService.ExecuteAsync(query, m_cancellationToken.Token, parameters);
							// Zero rows means no row with that gs_id; the message is shown and the
							// loop moves on to the next guide.
							if (rowsAffected == 0)
							{
								await ClassErreur.AfficheErreur(DialogService, "Erreur", $"Aucune mise à jour pour le guide avec l'ID {guide.Gs_id}.");
							}
						}
						catch (OperationCanceledException)
						{
							await ClassErreur.AfficheErreur(DialogService, "Erreur", $"Mise à jour annulée pour le guide avec l'ID {guide.Gs_id}.");
						}
						catch (Exception innerEx)
						{
							await ClassErreur.AfficheErreur(DialogService, "Erreur", $"Erreur lors de la mise à jour du guide avec l'ID {guide.Gs_id}: {innerEx.ToString()}");
						}
					}

					// Errors caught inside the loop do not stop this commit; only an exception
					// outside the loop reaches the rollback below.
					DataService.CommitTransaction();
				}

				Snackbar.Add("Enregistrement effectué avec succès !", Severity.Success);
				Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
			}
			catch (Exception ex)
			{
				DataService.RollbackTransaction();
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
			finally
			{
				m_autoriser_edition_ordre = false;
				StateHasChanged();
			}
		}
		
		/// <summary>
		/// The grid's current selection takes priority over m_guide_selectionne; with neither set,
		/// an error dialog is shown and the dialog stays open.
		/// </summary>
		private async Task Valider()
		{
			try
			{
				var selectedRow = await m_grid.GetSelectedRecordsAsync();
				if (selectedRow != null && selectedRow.Count > 0)
					m_guide_selectionne = selectedRow[0];

				if (m_guide_selectionne == null)
				{
					await DialogService.ShowAsync<DialogErreur>("Erreur", new DialogParameters<DialogErreur> { { x => x.m_message, "VOUS DEVEZ OBLIGATOIREMENT SELECTIONNER UN PLAN COMPTABLE." } },
					new MudBlazor.DialogOptions { CloseButton = true, BackdropClick = false });

					return;
				}

				MudDialog.Close(DialogResult.Ok(m_guide_selectionne));
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		#endregion

		#region

		/// <summary>
		/// Replaces m_cancellationToken with a new source that expires after
		/// Constantes.m_timeOut_requete seconds and that FermerPage cancels on close. It then
		/// copies the static guide list into m_Liste.
		/// </summary>
		private async Task RecupGuidesSaisie()
		{
			try
			{
				m_isLoading = true;
				
				
				string erreur = string.Empty;

				m_cancellationToken = new CancellationTokenSource();
				m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

				await GuideSaisie.RecupererListeGuidesStatic(false, DataService,DialogService);
				m_Liste = GuideSaisie.Liste_GuideSaisie_static;

			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
			finally
			{

				m_isLoading = false;

				// After a load with at least one guide, the first row is selected so Enter can
				// validate right away.
				if (m_grid != null && m_Liste != null && m_Liste.Any())
				{

					await m_grid?.SelectRowAsync(0);

				}

				if (m_recherche_textBoxRef != null)
				{
					await m_recherche_textBoxRef.FocusAsync();
				}

			}
		}

		#endregion


		#region - Searchbar -


		/// <summary>
		/// Works on the current view records, so after filtering it selects the first matching row
		/// and sets the keyboard index back to 0.
		/// </summary>
		private async Task SelectPremiereLigne()
		{
			try
			{
				var viewRecords = await m_grid.GetCurrentViewRecordsAsync();

				if (viewRecords != null && viewRecords.Count > 0)
				{
					await m_grid.SelectRowAsync(0);
					m_index_ligne_selection = 0;
				}
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		#endregion




		#region - Grid -
		/// <summary>
		/// Refuses the action when the user has no site profile or a level above 2, so level 3 is
		/// refused and level 2 is accepted.
		/// </summary>
		private async Task CreerGuide()
		{
			try
			{
				if (UtilisateurService.utilisateur.util_site_utilisateur == null || UtilisateurService.utilisateur.util_site_utilisateur.Util_niveau > 2)
				{
					await MessageService.AfficherMessage("Opération impossible", "Votre niveau ne vous permet pas de réaliser cette opération");
					return;
				}

				// Key events are off while the child dialog is open, so arrows and Enter do not
				// act on this grid; the finally block registers them again.
				await DisableKeyboardEvents();


				var dialog = await DialogService.ShowAsync<DialogGuideSaisie>($"Edition guide de saisie", new MudBlazor.DialogOptions
				{
					BackdropClick = false,
					CloseButton = true,
					MaxWidth = MaxWidth.Medium
				});


				var result = await dialog.GetReturnValueAsync<GuideSaisie>();
				if (result != null) // Assurez-vous que result n'est pas null
				{
					await RecupGuidesSaisie();

					// The new guide is found again by its label after the reload; if two guides
					// share a label, the first one is selected.
					var elementCreer = m_Liste.Where(x => x.Gs_libelle == result.Gs_libelle).FirstOrDefault();

					if (elementCreer != null)
					{
						int selectedRowIndex = await m_grid.GetRowIndexByPrimaryKeyAsync(elementCreer.Gs_id);
						await m_grid.SelectRowAsync(selectedRowIndex);
					}
				}
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
			finally
			{
				await InitKeyboardEvents();
			}
		}

		private async Task ModifierGuide(GuideSaisie guide)
		{
			try
			{
				if (UtilisateurService.utilisateur.util_site_utilisateur == null || UtilisateurService.utilisateur.util_site_utilisateur.Util_niveau > 2)
				{
					await MessageService.AfficherMessage("Opération impossible", "Votre niveau ne vous permet pas de réaliser cette opération");
					return;
				}

				await DisableKeyboardEvents();
				
				// The child dialog edits a deep copy, so a cancelled edit leaves the grid row
				// unchanged.
				var guideClick = guide.CopieProfonde();

				var dialog = await DialogService.ShowAsync<DialogGuideSaisie>($"Edition guide de saisie", new DialogParameters { { "m_guide", guideClick } ,  }, new MudBlazor.DialogOptions
				{
					BackdropClick = false,
					CloseButton = true,
					MaxWidth = MaxWidth.Medium
				});

				var result = await dialog.GetReturnValueAsync<GuideSaisie>();
				if (result != null) // Assurez-vous que result n'est pas null
				{
					await RecupGuidesSaisie();

					
					var elementCreer = m_Liste.Where(x => x.Gs_libelle == result.Gs_libelle).FirstOrDefault();

					if (elementCreer != null)
					{
						int selectedRowIndex = await m_grid.GetRowIndexByPrimaryKeyAsync(elementCreer.Gs_id);
						await m_grid.SelectRowAsync(selectedRowIndex);
					}
				}
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
			finally
			{
				await InitKeyboardEvents();
			}
		}

		/// <summary>
		/// After GuideSaisie.Supprimer, m_Liste is taken from the shared static list and the grid
		/// is re-rendered.
		/// </summary>
		private async Task SupprimerGuide(int gs_id)
		{
			try
			{
				if (UtilisateurService.utilisateur.util_site_utilisateur == null || UtilisateurService.utilisateur.util_site_utilisateur.Util_niveau > 2)
				{
					await MessageService.AfficherMessage("Opération impossible", "Votre niveau ne vous permet pas de réaliser cette opération");
					return;
				}

				
				var result = await GuideSaisie.Supprimer(gs_id,DataService,DialogService);

				
				m_Liste = GuideSaisie.Liste_GuideSaisie_static;
				StateHasChanged();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}
			
		/// <summary>
		/// Handles the grid's right-click menu. The level check runs before dispatch, and each menu
		/// id ("creer", "modif", "suppr") asks for confirmation first. Creating does not need a
		/// row, while editing and deleting return when no row was clicked. Any other id shows a
		/// message that contains that id.
		/// </summary>
		public async void OnContextMenuClick(ContextMenuClickEventArgs<GuideSaisie> args)
		{
			try
			{
				var item = args.RowInfo.RowData;
				if (UtilisateurService.utilisateur.util_site_utilisateur == null || UtilisateurService.utilisateur.util_site_utilisateur.Util_niveau > 2)
				{
					await MessageService.AfficherMessage("Opération impossible", "Votre niveau ne vous permet pas de réaliser cette opération");
					return;
				}

				if (args.Item.Id == "creer")
				{
					var confirmation = await MessageService.PoserQuestionOuiNon("Création", $"Voulez vous créer un nouveau guide de saisie ? ", "Oui", "Non");
					if (!confirmation)
						return;

					await CreerGuide();
				}
				else if (args.Item.Id == "modif")
				{
					if (item == null)
						return;

					var confirmation = await MessageService.PoserQuestionOuiNon("Confirmation modification", $"Voulez vous modifier le guide de saisie : {item.Gs_libelle} ? ", "Oui", "Non");
					if (!confirmation)
						return;

					await ModifierGuide(item);
				}
				else if (args.Item.Id == "suppr")
				{
					if (item == null)
						return;

					var confirmation = await MessageService.PoserQuestionOuiNon("Confirmation SUPRESSION", $"Voulez vous supprimer le guide de saisie : {item.Gs_libelle} ? ", "Oui", "Non");
					if (!confirmation)
						return;

					await SupprimerGuide(item.Gs_id);	
				}
				else
				{
					await MessageService.AfficherMessage("Argument click droit caisse non prévu", args.Item.Id);
				}
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}

		}


		/// <summary>
		/// Keeps the keyboard index in step with a mouse click by looking up the clicked row's
		/// index from its Gs_id.
		/// </summary>
		public async void RecordClickHandler(RecordClickEventArgs<GuideSaisie> args)
		{
			try
			{
				m_index_ligne_selection = await m_grid.GetRowIndexByPrimaryKeyAsync(args.RowData.Gs_id);
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		/// <summary>
		/// Passes the raw text to the grid's built-in search, and the returned task is not awaited.
		/// </summary>
		public async void OnInput(Syncfusion.Blazor.Inputs.InputEventArgs args)
		{
			try
			{
				if (m_grid == null)
					return;

				m_grid.SearchAsync(args.Value);
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		private async Task KeyDown(KeyboardEventArgs args)
		{

			if (args.Key == "F4")
			{
				
			}
			else if (args.Key == "F8")
			{
				
			}
			else if (args.Key == "F5")
			{
				
			}
		}

		/// <summary>
		/// Debounces the search box: when typing "ach" quickly, each keystroke cancels the source
		/// of the one before it, so only the last keystroke outlives the 500 ms delay and moves the
		/// selection. The text is lowercased, and blank text clears both the query and the grid
		/// search.
		/// </summary>
		private async void OnInput_Searchbar(Syncfusion.Blazor.Inputs.InputEventArgs args)
		{
			try
			{
				// Annule la tâche précédente si elle est en cours d'exécution
				m_searchBar_CancellationTokenSource?.Cancel();
				m_searchBar_CancellationTokenSource = new CancellationTokenSource();

				var searchStr = args.Value?.ToString().ToLower();
				if (!string.IsNullOrWhiteSpace(searchStr))
				{
					List<WhereFilter> whereConditions = new List<WhereFilter>();

					whereConditions.Add(new WhereFilter { Field = "Gs_libelle", Operator = "contains", value = searchStr, IgnoreCase = true });
					WhereFilter whereFilter = WhereFilter.Or(whereConditions);
					m_searchQuery = new Query().Where(whereFilter);
				}
				else
				{
					m_searchQuery = null;
					await m_grid.SearchAsync("");
				}

				// Runs off the renderer's context, which is why UpdateGridSelectionAsync goes back
				// through InvokeAsync for its UI calls.
				_ = Task.Run(async () =>
				{
					await UpdateGridSelectionAsync();
				});
			}
			catch (TaskCanceledException)
			{
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		/// <summary>
		/// Waits 500 ms, selects the first visible row if any remain, waits 100 ms more and puts
		/// focus back in the search box. A cancellation during either wait ends the method
		/// silently.
		/// </summary>
		private async Task UpdateGridSelectionAsync()
		{
			try
			{
				await Task.Delay(500, m_searchBar_CancellationTokenSource.Token);



				var viewRecords = await m_grid?.GetCurrentViewRecordsAsync();

				if (viewRecords != null && viewRecords.Count > 0) // Assurez-vous qu'il y a des enregistrements avant d'essayer de sélectionner la première ligne
				{
					await InvokeAsync(async () =>
					{
						await SelectPremiereLigne();
					});
				}
				await Task.Delay(100, m_searchBar_CancellationTokenSource.Token);

				await InvokeAsync(async () =>
				{
					await m_search_textBox.FocusAsync();
				});

			}
			catch (TaskCanceledException)
			{
				// La tâche a été annulée, ne rien faire
			}
		}



		/// <summary>
		/// A double-click sets the guide and validates at once, which closes the dialog with that
		/// row.
		/// </summary>
		public async void RecordDoubleClickHandler(RecordDoubleClickEventArgs<GuideSaisie> args)
		{
			
			try
			{
				m_guide_selectionne = args.RowData;
				await Valider();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		#endregion

		#region - Gestion clavier- 

		/// <summary>
		/// Creates a new .NET reference on each call; it is called again after each child dialog,
		/// after DisableKeyboardEvents has disposed the previous one.
		/// </summary>
		private async Task InitKeyboardEvents()
		{
			m_dotNetHelper = DotNetObjectReference.Create(this);
			await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
		}

		private async Task DisableKeyboardEvents()
		{
			try
			{
				await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
				m_dotNetHelper?.Dispose();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}

		}

		/// <summary>
		/// Moves the selection up one row: index 2 becomes 1, and at index 0 nothing happens.
		/// </summary>
		[JSInvokable]
		public async void FlecheHaut_clicked()
		{
			lock (_lock)
			{
				if (isSelecting)
				{
					return;
				}
				isSelecting = true;
			}

			try
			{
				var viewRecords = await m_grid.GetCurrentViewRecordsAsync();
				// A check on the view records also covers a filtered grid, whose rows run from 0
				// to Count - 1.
				if (viewRecords != null && viewRecords.Count > 0 && m_index_ligne_selection > 0)
				{
					m_index_ligne_selection--;
					await m_grid.SelectRowAsync(m_index_ligne_selection);
					await m_search_textBox.FocusAsync();
				}
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
			finally
			{
				lock (_lock)
				{
					isSelecting = false;
				}
			}
		}

		/// <summary>
		/// Moves the selection down one row: with 5 visible rows, index 3 becomes 4, and index 4
		/// stays where it is.
		/// </summary>
		[JSInvokable]
		public async void FlecheBas_clicked()
		{
			lock (_lock)
			{
				if (isSelecting)
				{
					return;
				}
				isSelecting = true;
			}

			try
			{
				var viewRecords = await m_grid.GetCurrentViewRecordsAsync();
				if (viewRecords != null && viewRecords.Count > 0 && m_index_ligne_selection < viewRecords.Count - 1)
				{
					m_index_ligne_selection++;
					
					await m_grid.SelectRowAsync(m_index_ligne_selection);
					
					await m_search_textBox.FocusAsync();

				}
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
			finally
			{
				lock (_lock)
				{
					isSelecting = false;
				}
			}
		}

		[JSInvokable]
		public async void FlecheGauche_clicked()
		{
			try
			{
			

			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		[JSInvokable]
		public async void FlecheDroite_clicked()
		{
			try
			{
				
				
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		/// <summary>
		/// Valider is started without being awaited; its own try/catch shows any error it meets.
		/// </summary>
		[JSInvokable]
		public async Task Enter_Press()
		{
			try
			{
				Valider();
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}
		}

		/// <summary>
		/// Only stores the key name in pressedKey.
		/// </summary>
		[JSInvokable]
		public async void OnKeyDown(string key)
		{			
			try
			{
				pressedKey = key;
			}
			catch (Exception ex)
			{
				await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
			}

		}

		#endregion

	}
}
