/*
 * A bank guide configuration dialog: for a chosen company bank it edits the column positions for
 * date, label, debit, credit and detail, plus an ordered list of rows pairing a label with a
 * counterpart account and an action. ChargerPage loads the banks, the bank's saved guide and its
 * rows, both at start and after each bank change. Edits stay in memory in the Syncfusion grid
 * until Enregistrer writes everything in one transaction and closes the dialog. Arrow keys reach
 * the grid through JavaScript callbacks registered with m_dotNetHelper. FermerPage cancels pending
 * requests and unregisters those callbacks, whether the page is left by navigation or disposed.
 */
#nullable disable

using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Navigations;
using Syncfusion.Blazor.Popups;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DialogResult = MudBlazor.DialogResult;
using Task = System.Threading.Tasks.Task;


namespace BraleZo.Siteweb.Components.Dialog.Compta.Banque;

public partial class DialogParamGuideBanque : ComponentBase, IDisposable
{
	/// <summary>
	/// Column positions are held as strings for the input fields and parsed with Convert.ToInt32
	/// only when saving.
	/// </summary>
	private string m_colonne_date;
	private string m_colonne_libelle;
	private string m_colonne_debit;
	private string m_colonne_credit;
	private string m_colonne_detail;
	/// <summary>
	/// Shared by ChargerPage and Enregistrer, and cancelled and disposed by FermerPage; each load
	/// or save replaces it with a new source.
	/// </summary>
	private CancellationTokenSource m_cancellationToken;
	private bool m_isloading;
	/// <summary>
	/// Non-null exactly while the JavaScript key handlers are registered; InitKeyboardEvents and
	/// DisableKeyboardEvents use it as that flag.
	/// </summary>
	private DotNetObjectReference<DialogParamGuideBanque> m_dotNetHelper;
	/// <summary>
	/// Set while an arrow handler is awaiting the grid, so a second key event arriving meanwhile is
	/// dropped rather than run alongside it.
	/// </summary>
	private bool isSelecting;

	[CascadingParameter]
	private MudDialogInstance MudDialog { get; set; }

	[Parameter]
	public List<GuideSaisieBanque> m_liste_guide_saisie_banque { get; set; }

	[Parameter]
	public int m_idGuide { get; set; }

	[Parameter]
	public int m_poste { get; set; }

	private GuideSaisieBanque m_guide_saisie_selectionne { get; set; }

	private List<ElemGuideBanque> m_liste_elems { get; set; }

	private List<BanqueSociete> m_liste_banques { get; set; }

	private BanqueSociete m_banque_selectionne { get; set; }

	private string m_compte { get; set; }

	/// <summary>
	/// True between OnCellEdit and CellSavedHandler; RowSelectingHandler reads it to block row
	/// changes during an edit.
	/// </summary>
	private bool m_cell_en_cours_edition { get; set; }

	private SfGrid<ElemGuideBanque> m_grid_elems { get; set; }

	private bool m_isLoading
	{
		get { return m_isloading; }
		set
		{
			m_isloading = value;
			StateHasChanged();
		}
	}

	protected override async Task OnInitializedAsync()
	{
		try
		{
			await base.OnInitializedAsync();

			// Unsubscribed again in FermerPage, so leaving the page by navigation runs the same
			// teardown as disposal.
			NavigationManager.LocationChanged += OnLocationChanged;

			ChargerPage();
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		try
		{
			// The key registration uses JS interop, so it waits for the first render and is not
			// repeated on later renders.
			if (!firstRender)
				return;

			await InitKeyboardEvents();
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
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
			await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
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
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	private async void FermerPage()
	{
		try
		{
			NavigationManager.LocationChanged -= OnLocationChanged;

			if (m_cancellationToken != null)
			{
				try
				{
					// Cancelling a source that is already cancelled is skipped; if the source was
					// disposed, the ObjectDisposedException is swallowed so the rest of the
					// teardown still runs.
					if (m_cancellationToken.IsCancellationRequested == false)
					{
						if (m_cancellationToken.Token.IsCancellationRequested == false)
							m_cancellationToken.Cancel();
					}
				}
				catch (ObjectDisposedException) { }

				// Setting the field to null makes a second call, from Dispose after
				// OnLocationChanged for example, skip this block.
				m_cancellationToken.Dispose();
				m_cancellationToken = null;
			}

			await DisableKeyboardEvents();
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
		}
	}

	/// <summary>
	/// Loads banks, the chosen bank's guide and its rows. The m_isLoading setter already calls
	/// StateHasChanged, so each flag change rerenders.
	/// </summary>
	private async void ChargerPage()
	{
		// Every exit, including an empty bank list or an error, passes through the finally block
		// that clears the flag.
		m_isLoading = true;
		try
		{
			m_cancellationToken = new();
			// Each remote call below gets the same token, so all three loads share one time
			// budget.
			m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

			// RECUPERE LA LISTE DES BANQUES	
			m_liste_banques = await BanqueSociete.RecupererListeBanques(DataService, DialogService, m_cancellationToken.Token);

			if (m_liste_banques != null && m_liste_banques.Count > 0)
			{
				// The bank chosen in the combo box stays chosen; the first bank is taken otherwise.
				m_banque_selectionne = m_liste_banques.FirstOrDefault(b => b.Bs_id == m_banque_selectionne?.Bs_id) ?? m_liste_banques[0];
				m_compte = m_banque_selectionne.Bs_poste.ToString();

				// RECUPERE LA LISTE DES GUIDES DES BANQUES
				m_liste_guide_saisie_banque = await GuideSaisieBanque.RecupererListeGuidesBanques(DataService, DialogService, m_cancellationToken.Token);
				// At most one guide is used per bank: the first whose Gsb_banque matches; without
				// a match the default path below runs.
				m_guide_saisie_selectionne = m_liste_guide_saisie_banque?.FirstOrDefault(g => g.Gsb_banque == m_banque_selectionne.Bs_id);

				// With no saved guide for the bank, m_idGuide is reset to 0, so the next save takes
				// the INSERT path.
				if (m_guide_saisie_selectionne == null)
				{
					m_idGuide = 0;
					// The default column positions depend on substrings of the upper-cased bank
					// name, and the three tests run in sequence, so a later match overwrites an
					// earlier one. For example, a name containing both "BR" and "BFC" ends with
					// the BFC values. A name matching none of them keeps whatever the column
					// fields held before.
					m_liste_elems = new();

					// C'EST GROSSIER MAIS EN ATTENDANT POUR GAGNER DU TEMPS, ON MET LES COLONNES PAR DEFAUT
					if (m_banque_selectionne.Bs_nom_complet.ToUpper().Contains("BR") || m_banque_selectionne.Bs_nom_complet.ToUpper().Contains("B.R.") || m_banque_selectionne.Bs_nom_complet.ToUpper().Contains("CEPAC"))
					{
						m_colonne_date = "1";
						m_colonne_libelle = "3";
						m_colonne_debit = "4";
						m_colonne_credit = "5";
						m_colonne_detail = "6";
					}

					if (m_banque_selectionne.Bs_nom_complet.ToUpper().Contains("CA") || m_banque_selectionne.Bs_nom_complet.ToUpper().Contains("C.A.") || m_banque_selectionne.Bs_nom_complet.ToUpper().Contains("AGRICOLE"))
					{
						m_colonne_date = "1";
						m_colonne_libelle = "2";
						m_colonne_debit = "3";
						m_colonne_credit = "4";
						m_colonne_detail = "-1";
					}

					if (m_banque_selectionne.Bs_nom_complet.ToUpper().Contains("BFC"))
					{
						m_colonne_date = "1";
						m_colonne_libelle = "3";
						m_colonne_debit = "4";
						m_colonne_credit = "-1";
						m_colonne_detail = "-1";
					}
				}
				else
				{
					m_compte = m_guide_saisie_selectionne.Gsb_compte.ToString();
					m_idGuide = m_guide_saisie_selectionne.Gsb_id;
					m_colonne_date = m_guide_saisie_selectionne.Gsb_col_date.ToString();
					m_colonne_libelle = m_guide_saisie_selectionne.Gsb_col_libelle.ToString();
					m_colonne_debit = m_guide_saisie_selectionne.Gsb_col_debit.ToString();
					m_colonne_credit = m_guide_saisie_selectionne.Gsb_col_credit.ToString();
					m_colonne_detail = m_guide_saisie_selectionne.Gsb_col_detail.ToString();

					// RECUPERE LES ELEMENTS DU GUIDE DE LA BANQUE
					m_liste_elems = await ElemGuideBanque.RecupererElemsGuideBanque(m_idGuide, DataService, DialogService, m_cancellationToken.Token);
				}

				// GERE LE CAS ON A CLIQUE SUR LE BOUTON 'CREER MODELE' : DANS CE CAS LE LIBELLE ET LE POSTE SONT RENSEIGNES
				if (m_poste > 0 && m_lib.Trim().Length > 0)
				{
					// The extra row is appended after the loaded rows, so it takes the last line
					// number when saved.
					ElemGuideBanque nouveau_element = new()
					{
						Ebg_libelle = m_lib,
						Ebg_contrepartie = m_poste,
						Ebg_action = "VERIFIER/CREER"
					};

					m_liste_elems?.Add(nouveau_element);
				}

				// The refresh is started and not awaited; the finally block then rerenders the
				// component.
				_ = m_grid_elems?.Refresh();
			}
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
		finally
		{
			m_isLoading = false;
			StateHasChanged();
		}
	}

	/// <summary>
	///  Permet d'enregistrer les informations du modèles du guide d'une banque
	/// </summary>
	private async void Enregistrer()
	{
		try
		{
			// With no rows, nothing is saved at all, not even the column settings, and the dialog
			// stays open.
			if (m_liste_elems == null || m_liste_elems.Count <= 0)
				return;

			// FERMER LE MODE EDITION D'UNE CELLULE SI ON ETAIT EN EDITION
			await m_grid_elems?.EndEditAsync();

			// INITIALISE UN TOKEN POUR ANNULER LA REQUETE SI TROP LONGUE
			m_cancellationToken = new();
			// Saving allows 120 seconds, independent of the load timeout in Constantes.
			m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(120));

			// REQUETE AVEC TRANSACTION
			await DataService.BeginTransactionAsync();

			// A column field holding text that is not a number throws here, before any write; the
			// catch then rolls back the transaction opened just above.
			Dictionary<string, object> params_sql = new()
			{
				{ "id", m_idGuide }, { "banque", m_banque_selectionne.Bs_id }, { "compte", Convert.ToInt32(m_compte) },
				{ "date", Convert.ToInt32(m_colonne_date.Trim()) }, { "libelle", Convert.ToInt32(m_colonne_libelle.Trim()) },
				{ "debit", Convert.ToInt32(m_colonne_debit.Trim()) }, { "credit", Convert.ToInt32(m_colonne_credit.Trim()) },
				{ "detail", Convert.ToInt32(m_colonne_detail.Trim()) }, { "ligne", null }, { "lib", null }, { "contre", null }, { "action", null }
			};

			// LE CAS OU CE SONT DES NOUVELLES DONNEES
			if (m_idGuide == 0)
			{
				// The new id is the current maximum plus one: with a highest gsb_id of 7 the guide
				// gets 8, and with an empty table MAX is NULL, the CASE gives 0, and the id is 1.
				var data = await DataService.QueryAsync<int>("SELECT CASE WHEN MAX(gsb_id) IS NULL THEN 0 ELSE MAX(gsb_id) END FROM guide_saisie_banque");
				m_idGuide = (data?.FirstOrDefault() ?? 0) + 1;
				params_sql["id"] = m_idGuide;

				string req = @"
                        INSERT INTO guide_saisie_banque (gsb_id, gsb_banque, gsb_compte, gsb_col_date, gsb_col_libelle, gsb_col_debit, gsb_col_credit, gsb_col_detail)
                        VALUES (@id, @banque, @compte, @date, @libelle, @debit, @credit, @detail)";

				await DataService.ExecuteAsync(req, m_cancellationToken.Token, params_sql);
			}
			// LE CAS ON EST EN EDITION
			else
			{
				string req = @"
                        UPDATE guide_saisie_banque
                        SET gsb_compte = @compte, gsb_col_date = @date, gsb_col_libelle = @libelle, gsb_col_debit = @debit, gsb_col_credit = @credit, gsb_col_detail = @detail
                        WHERE gsb_id = @id";

				await DataService.ExecuteAsync(req, m_cancellationToken.Token, params_sql);

				// ON SUPPRIME LES ELEMENTS DU GUIDE DE LA BANQUE								
				req = "DELETE FROM elem_guide_banque WHERE ebg_guide = @id";
				// Rows of an existing guide are replaced wholesale: all are deleted here and the
				// current list is inserted again below, inside the same transaction.
				await DataService.ExecuteAsync(req, m_cancellationToken.Token, new { id = m_idGuide });
			}
			// ON INSERE LES ELEMENTS DU GUIDE DE LA BANQUE

			string req_insert_elem = @"
                    INSERT INTO elem_guide_banque (ebg_guide, ebg_ligne, ebg_libelle, ebg_contrepartie, ebg_action)
                    VALUES (@id, @ligne, @lib, @contre, @action)";

			foreach (ElemGuideBanque ligne in m_liste_elems)
			{
				if (string.IsNullOrWhiteSpace(ligne.Ebg_libelle) == false)
				{
					params_sql = new()
					{
						{ "id", m_idGuide }, { "ligne", m_liste_elems.IndexOf(ligne) + 1 }, { "lib", ligne.Ebg_libelle.Trim() },
						{ "contre", string.IsNullOrWhiteSpace(ligne.Ebg_contrepartie?.ToString()) ? null: ligne.Ebg_contrepartie },
						{ "action", ligne.Ebg_action.Trim() }
					};

					await DataService.ExecuteAsync(req_insert_elem, m_cancellationToken.Token, params_sql);

					// After the loop this holds the label of the last non-blank row, which becomes
					// the dialog's result.
					m_lib_sortie = ligne.Ebg_libelle;
				}
			}

			// The success message and the dialog close come only after the commit; any failure
			// before it ends in the rollback below, and the dialog stays open.
			DataService.CommitTransaction();

			await MessageService.AfficherMessage("INFO", "Enregistrement effectué avec succès !");
			MudDialog.Close(DialogResult.Ok(m_lib_sortie));
		}
		catch (Exception ex)
		{
			// A rollback runs for any exception, including the parse errors that can occur before
			// any write.
			DataService.RollbackTransaction();

			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	/// <summary>
	///  Permet d'ajouter une ligne au modèle du guide de la banque
	/// </summary>
	private async void AjouterLigne()
	{
		try
		{
			await m_grid_elems.AddRecordAsync();
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	/// <summary>
	///  Permet de supprimer la ligne sélectionnée en recupérant l'élément
	/// </summary>
	private async void Supp()
	{
		try
		{
			ElemGuideBanque draggedItem = null;
			// The selected row index is used as a position in m_liste_elems, so it assumes the
			// grid shows the list in its own order; with no selection it is negative and the
			// warning below is shown.
			int return_index = m_grid_elems.SelectedRowIndex;

			if (return_index < 0 || return_index > m_liste_elems.Count)
			{
				Snackbar.Add($"Suppression de la ligne sélectionnée annulée. Aucun objet de type '{nameof(ElemGuideBanque)}' n'a été trouvé.", Severity.Warning);
				Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

				return;
			}

			draggedItem = m_liste_elems[return_index];

			SupprimerLigne(draggedItem);
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	/// <summary>
	///  Permet de supprimer une ligne du modèle de guide banque
	/// </summary>
	private async void SupprimerLigne(ElemGuideBanque ligne)
	{
		try
		{
			if (ligne == null)
			{
				Snackbar.Add($"Suppression de la ligne. Aucun objet de type '{nameof(ElemGuideBanque)}' n'a été trouvé.", Severity.Warning);
				Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

				return;
			}

			// on demande a l'utilisateur s'il est sur de vouloir supprimer cette ligne
			if (await MessageService.PoserQuestionOuiNon("SUPPRESSION", $"Etes-vous sur de vouloir supprimer la ligne '{ligne.Ebg_libelle}' ?", "Oui", "Non") == false)
			{
				Snackbar.Add($"Vous avez annulé la suppression de la ligne.", Severity.Warning);
				Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
				return;
			}

			// The row is removed only from the in-memory list; the database changes on the next
			// Enregistrer, which rewrites all rows of the guide.
			m_liste_elems.Remove(ligne);
			await m_grid_elems.Refresh();

			Snackbar.Add($"Élément supprimé de la liste avec succès. Pensez à cliquer sur le bouton 'Enregistrer' pour valider la suppression.", Severity.Success);
			Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	/// <summary>
	///  Permet de remplir les champs de saisie avec les données du guide sélectionné
	/// </summary>
	private async void OnComboBox_Banque_ValueSelect(Syncfusion.Blazor.DropDowns.SelectEventArgs<BanqueSociete> args)
	{
		try
		{
			// ChargerPage runs again and reloads the guide and rows of the chosen bank.
			m_banque_selectionne = args.ItemData;
			// m_compte is set from the bank's default account before the reload; a saved guide for
			// that bank then overwrites it with its own account.
			m_compte = m_banque_selectionne.Bs_poste.ToString();
			ChargerPage();

			StateHasChanged();
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	/// <summary>
	///  Permet d'afficher un dialog pour les plans comptables et recupérer le bon index
	/// </summary>
	private async void OnCellEdit(CellEditArgs<ElemGuideBanque> args)
	{
		try
		{
			// pour empêcher la sélection de nouvelles lignes via les flèches clavier
			m_cell_en_cours_edition = true;

			// Called for every edited column; only the counterpart column goes on to open the
			// chart of accounts picker.
			await JSRuntime.InvokeVoidAsync("select", args.ColumnName);
			if (!string.IsNullOrEmpty(args.ColumnName) && args.ColumnName == nameof(ElemGuideBanque.Ebg_contrepartie))
			{
				// The row is found by its Ebg_ligne key, so UpdateCellAsync writes to the row
				// being edited.
				var index = await m_grid_elems.GetRowIndexByPrimaryKeyAsync(args.Data.Ebg_ligne);

				// Key handlers are removed while the picker is open so arrow keys do not move the
				// grid selection underneath; the finally block registers them again.
				await DisableKeyboardEvents();

				var result = await DialogService.ShowAsync<DialogPlanComptable2>(
				"Sélection d'un plan comptable",
				new DialogParameters()
					{
						 { "m_forcer_selection", false }
					},
				new MudBlazor.DialogOptions
				{
					BackdropClick = false,
					CloseButton = false,
					MaxWidth = MaxWidth.ExtraLarge,
					FullWidth = true,
				});

				// Closing the picker without a PlanComptable cancels the cell edit; otherwise the
				// account is written both to the grid cell and to the bound row.
				if (await result.GetReturnValueAsync<PlanComptable>() is PlanComptable pc)
				{
					await m_grid_elems.UpdateCellAsync(index, nameof(ElemGuideBanque.Ebg_contrepartie), pc.Pc_poste);
					args.Data.Ebg_contrepartie = pc.Pc_poste;
				}
				else
					args.Cancel = true;
			}
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
		finally
		{
			// This runs after every cell edit; when the handlers were not removed, m_dotNetHelper
			// is still set and the call does nothing.
			await InitKeyboardEvents();
		}
	}

	/// <summary>
	///  Permet de supprimer une ligne du modèle de guide banque
	/// </summary>
	public async void OnContextMenuClick(ContextMenuClickEventArgs<ElemGuideBanque> args)
	{
		try
		{
			// Only the "supp_ligne" item is handled; other menu ids are ignored.
			if (args.Item.Id == "supp_ligne")
			{
				var draggedRecord = args.RowInfo.RowData;
				// A click that is not on a data row gives no row data and is ignored.
				if (draggedRecord == null)
				{
					return;
				}

				SupprimerLigne(draggedRecord);
			}
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	public async void CellSavedHandler(CellSavedArgs<ElemGuideBanque> args)
	{
		try
		{
			// Ends the edit lock set in OnCellEdit, so arrow-key row selection works again.
			m_cell_en_cours_edition = false;
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	public async void RowSelectingHandler(RowSelectingEventArgs<ElemGuideBanque> args)
	{
		try
		{
			// on bloque la sélection de nouvelles lignes via les flèches clavier si on est en modif
			if (args.Data != null && m_cell_en_cours_edition)
			{
				// Cancelling the selection keeps the row under edit selected while the edit lock
				// is on.
				args.Cancel = true;
			}
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	private async Task OnDataBound(object args)
	{
		// Runs after every data bind, so the grid height is set again after each refresh.
		await Constantes.SetInitialGridHeight(JSRuntime);
	}

	/// <summary>
	/// Enregistre les événements au niveau du clavier
	/// </summary>    
	private async Task InitKeyboardEvents()
	{
		// Registration happens once; later calls do nothing until DisableKeyboardEvents clears the
		// reference.
		if (m_dotNetHelper is null)
		{
			m_dotNetHelper = DotNetObjectReference.Create(this);
			// The reference lets the script call the JSInvokable arrow and Enter methods on this
			// instance.
			await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
		}
	}

	/// <summary>
	/// Supprime les événements au niveau du clavier
	/// </summary>    
	private async Task DisableKeyboardEvents()
	{
		try
		{
			await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");

			// The reference is released and set to null after unregistering, so the next
			// InitKeyboardEvents registers afresh.
			m_dotNetHelper?.Dispose();
			m_dotNetHelper = null;
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	[JSInvokable("FlecheHaut_clicked")]
	public async void FlecheHaut_clicked()
	{
		// Verrou pour éviter plusieurs exécutions simultanées
		lock (_lock)
		{
			if (isSelecting)
				return;

			// The check and the set happen under one lock, so only one arrow handler at a time
			// gets past this point.
			isSelecting = true;
		}
		try
		{
			var result = await m_grid_elems.GetCurrentViewRecordsAsync();

			if (result != null && result.Count > 0)
			{
				// The index stops at 0: with the second row selected (index 1), one press selects
				// index 0, and a further press does nothing.
				if (m_index_ligne_selection > 0)
				{
					m_index_ligne_selection--;
					await m_grid_elems.SelectRowAsync(m_index_ligne_selection);
				}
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

	[JSInvokable("FlecheBas_clicked")]
	public async void FlecheBas_clicked()
	{
		// Verrou pour éviter plusieurs exécutions simultanées
		lock (_lock)
		{
			if (isSelecting)
				return;

			isSelecting = true;
		}

		try
		{
			var result = await m_grid_elems.GetCurrentViewRecordsAsync();

			if (result != null && result.Count > 0)
			{
				// The upper bound is the count of rows currently shown: with 3 rows, index 2 is
				// the last, and a press there does nothing.
				if (m_index_ligne_selection < result.Count - 1)
				{
					m_index_ligne_selection++;
					await m_grid_elems.SelectRowAsync(m_index_ligne_selection);
				}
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

	[JSInvokable("FlecheGauche_clicked")]
	public async void FlecheGauche_clicked()
	{
		try { }
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	[JSInvokable("FlecheDroite_clicked")]
	public async void FlecheDroite_clicked()
	{
		try { }
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
		}
	}

	[JSInvokable("Enter_Press")]
	public async Task Enter_Press() { }
}
