using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;
using MudBlazor;
using Syncfusion.Blazor.Grids;

namespace BraleZo.Siteweb.Components.Dialog.Compta.Banque;

/// <summary>
/// Dialogue totaux des pointages bancaires
/// </summary>
public partial class DialogTotauxPointages : Microsoft.AspNetCore.Components.ComponentBase, IDisposable
{
	#region Variables

	/// <summary>
	/// Message d'erreur
	/// </summary>
	private string? m_Erreur;

	/// <summary>
	/// Liste des soldes bancaires pointes
	/// </summary>
	private List<BanqueTotauxPointage> m_banque;

	/// <summary>
	/// Jeton annulation SQL
	/// </summary>
	private CancellationTokenSource m_cancellationToken;

	/// <summary>
	/// Pour grid
	/// </summary>
	private SfGrid<BanqueTotauxPointage> m_grid;

	/// <summary> 
	/// Requête longue en cours sql.
	/// </summary> 
	private bool m_isloading;

	#endregion Variables

	#region Parametres

	/// <summary>
	/// Poste comtpable
	/// </summary>
	[Microsoft.AspNetCore.Components.Parameter]
	public int m_poste { get; set; }

	/// <summary>
	/// Instance modale MudBlazor actuelle
	/// </summary>
	[Microsoft.AspNetCore.Components.CascadingParameter]
	private MudDialogInstance? MudDialog { get; set; }

	#endregion Parametres

	#region Propriétés

	/// <summary>
	/// Mise en place attent ou pas
	/// </summary>
	private bool m_isLoading
	{
		get => m_isloading;
		// Every assignment re-renders the component, so setting it at the start and in finally
		// gives two refreshes per load.
		set
		{
			m_isloading = value;
			StateHasChanged();
		}
	}

	#endregion Propriétés

	#region Methodes

	/// <summary>
	/// Initialise 
	/// </summary>
	/// <returns></returns>
	protected override async Task OnInitializedAsync()
	{
		try
		{
			await base.OnInitializedAsync();
			NavigationManager.LocationChanged += OnLocationChanged;
			// ChargerPage is not awaited, so the first render happens while the query is still
			// running. m_isLoading drives the wait state meanwhile.
			ChargerPage();
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, $"Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
		}
	}


	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		try
		{
			if (!firstRender)
				return;
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
		}
	}

	/// <summary>
	/// L'utilisateur change de page.
	/// On caclenle m_cancellationToken si la q requete sql s'exécute.
	/// </summary>
	/// <param name="sender"></param>
	/// <param name="e"></param>
	private async void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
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
	/// Gestion suppression inscriptions sur evenement navigationbar
	/// </summary>
	/// <returns></returns>
	public async void Dispose()
	{
		try
		{
			FermerPage();
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, $"Erreur", ex.ToString(), false, true, false);
		}
	}

	private async void FermerPage()
	{
		try
		{
			// Unsubscribing first stops a later navigation from calling FermerPage on a dialog
			// that is already closed.
			NavigationManager.LocationChanged -= OnLocationChanged;
			if (m_cancellationToken != null)
			{
				try
				{
					// Cancel can race with Dispose from the other close path, so
					// ObjectDisposedException is swallowed here.
					if (!m_cancellationToken.IsCancellationRequested)
						if (!m_cancellationToken.Token.IsCancellationRequested)
							m_cancellationToken.Cancel();
				}
				catch (System.ObjectDisposedException)
				{
				}

				// Setting the field to null makes a second call from Dispose or OnLocationChanged
				// skip this block.
				m_cancellationToken.Dispose();
				m_cancellationToken = null;
			}
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
		}
	}

	#region Chargement
	/// <summary>
	/// Charge les totaux des pointages
	/// </summary>
	private async void ChargerPage()
	{
		// RecupTotaux sets and clears the flag too, so the final false can come from either
		// method.
		m_isLoading = true;
		try
		{
			await RecupTotaux();
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
		}
		finally
		{
			m_isLoading = false;
		}
	}
	#endregion Chargement

	#region Validation


	private async Task Valider()
	{


	}

	#endregion Validation

	#region Gestion Click sur ligne
	/// <summary>
	/// L'utilisateur clique sur une ligne
	/// </summary>
	/// <param name="objet"></param>
	/// <returns></returns>
	private async System.Threading.Tasks.Task GestionClick(DataGridRowClickEventArgs<BanqueSociete> objet)
	{
		try
		{
			StateHasChanged();
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
		}
	}

	/// <summary>
	/// Classe lignes en couleurs
	/// </summary>
	/// <param name="element"></param>
	/// <param name="row"></param>
	/// <returns></returns>
	private string GestionLigne(BanqueSociete element, int row)
	{
		return "";
	}

	
	#endregion Gestion Click sur ligne

	#region Sql

	/// <summary>
	/// Recupere la liste des pointages bancaires
	/// </summary>
	public async Task RecupTotaux()
	{
		try
		{
			m_isLoading = true;

			// Debits count positive and credits negative. Only lettered entries (ec_date_let not
			// null) with no ec_exo_cpt are summed, one row per lettering date.
			string skeleton = @"
                                SELECT  ec_date_let as Date   , (sum (case when ec_deb_cred='D' then ec_montant else - ec_montant end) )  as Solde  from ecriture_comptable  where ec_exo_cpt is null and ec_poste=@poste and ec_date_let is not null group by ec_date_let order by ec_date_let";


			// The token is cancelled after Constantes.m_timeOut_requete seconds, and FermerPage
			// also cancels it when the user navigates away or the component is disposed.
			m_cancellationToken = new CancellationTokenSource();
			m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
			IEnumerable<BanqueTotauxPointage>? resultat = await DataService
					 .QueryAsync<BanqueTotauxPointage>(skeleton, m_cancellationToken.Token, new { poste = m_poste });

			// With no rows, m_banque keeps its earlier value, which stays null on first load, so
			// the grid shows nothing.
			if (resultat != null && resultat.Any())
			{
				// Turns each per-date net into a running balance, in date order from the SQL ORDER
				// BY. Example: nets 100, -30, 50 become 100, 70, 120.
				List<BanqueTotauxPointage>? banque = resultat.ToList();
				decimal TotalSolde = 0;
				foreach (var item in banque)
				{
					TotalSolde = TotalSolde + item.Solde;
					item.Solde = TotalSolde;
				}

				m_banque = banque;
			}
		}
		catch (Exception ex)
		{
			await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
		}
		finally
		{
			// The flag is reset here even when the query fails or times out, so the wait state
			// never stays on.
			m_isLoading = false;
			StateHasChanged();
		}
	}
	#endregion

	#region SyncFusion
	/// <summary>
	/// Ajuste la hauteur de la grille
	/// </summary>
	/// <returns></returns>
	private async Task OnDataBound(object args)
	{
		// Runs after each data bind so the grid height follows the number of rows loaded.
		await Constantes.SetInitialGridHeight(JSRuntime);
	}

	#endregion SyncFusion

	#endregion Methodes
}
