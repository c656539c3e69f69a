/*
 * Shows, for a chosen period, how many accounting entries each active journal holds in each month.
 * The result is a grid with one column per month, a per-journal total column and a final total
 * row. Initialization sets a default period; the first render then resizes the grid and runs
 * Valider, which rebuilds the month columns and fills m_liste_ecritures with one count query per
 * journal and month. Month columns come from m_colonnesMois, whose enumeration order is the
 * display order, and the sort checkbox reorders them without reloading data. A shared
 * CancellationTokenSource field is cancelled and released by FermerPage when the user navigates
 * away or the component is disposed.
 */
namespace BraleZo.Siteweb.Components.Pages.Compta.Visu;

using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Providers;
using BraleZo.Siteweb.Services;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using System.Data;
using System.Globalization;
using System.Linq.Expressions;

/// <summary>
/// Only users holding at least one of these four roles may open the page at this route.
/// </summary>
[Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE")]
[Route("/ecritures_par_journaux")]
public class PageTableauEcrituresJournaux : ComponentBase, IDisposable
{
    // Classe pour représenter une ligne dans la grille
    public class LigneEcriture
    {
        /// <summary>
        /// Built from the journal's code and label columns; the total row uses a fixed label
        /// instead.
        /// </summary>
        public string JournalInfos { get; set; } // "CODE_JOURNAL : NOM_JOURNAL"
        /// <summary>
        /// RecupDonnees stores one entry per month of the loaded range, zeros included, and each
        /// month column's template looks its value up by this key.
        /// </summary>
        public Dictionary<string, int> MouvementsParMois { get; set; } = new Dictionary<string, int>(); // Clé: "MM/yyyy", Valeur: nombre
        /// <summary>
        /// Sum of this row's monthly counts; on the total row it is the sum of every journal row's
        /// total.
        /// </summary>
        public int TotalMouvements { get; set; }
    }

    // Services injectés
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
    /// <summary>
    /// Runs the SQL used in RecupDonnees and hands results back as DataTable objects.
    /// </summary>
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

    // Déclaration des variables
    private Dictionary<string, string> m_colonnesMois = new Dictionary<string, string>();
    /// <summary>
    /// Holds the latest query token source so FermerPage can cancel it; RecupDonnees replaces it
    /// before each query, and it is null before any load and after the page closes.
    /// </summary>
    private CancellationTokenSource? m_cancellationToken = null;
    /// <summary>
    /// One row per active journal in code order, followed by the total row; null until the first
    /// load that finds journals.
    /// </summary>
    public List<LigneEcriture>? m_liste_ecritures { get; set; }
    /// <summary>
    /// Captured when the pickers render, so it is null before the first render; this is why loading
    /// waits for OnAfterRenderAsync.
    /// </summary>
    private SfDatePicker<DateTime>? dt_debut;
    private SfDatePicker<DateTime>? dt_fin;
    private bool m_isloading = false;
    /// <summary>
    /// Captured grid reference, used by RecupDonnees to move the total column after the month
    /// columns.
    /// </summary>
    private SfGrid<LigneEcriture> m_grid;
    /// <summary>
    /// True lists months newest first; it steers the sort in TrierColonnes and the walk direction
    /// of both month loops in RecupDonnees.
    /// </summary>
    private bool m_affichage_plus_recent_au_plus_ancien = true;

    /// <summary>
    /// Indicateur de chargement (rafraîchit l'affichage à chaque changement)
    /// </summary>
    private bool m_isLoading
    {
        get { return m_isloading; }
        set
        {
            m_isloading = value;
            // Every assignment re-renders, so the overlay at the end of BuildRenderTree appears or
            // disappears at once, even between awaits inside a method.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Any value passed in is overwritten by ChargerPage during initialization, so the pickers
    /// start on the default period.
    /// </summary>
    [Parameter]
    public DateTime m_debut { get; set; }
    [Parameter]
    public DateTime m_fin { get; set; }

    /// <summary>
    /// Méthode appelée à l'initialisation du composant.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            await base.OnInitializedAsync();

            // Abonnement à l'évènement de changement d'emplacement
            NavigationManager.LocationChanged += new EventHandler<LocationChangedEventArgs>(OnLocationChanged);

            // ChargerPage is async void and not awaited, but it has no await on its normal path,
            // so the default dates are set before the first render.
            ChargerPage();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
        }
    }

    /// <summary>
    /// Méthode appelée une fois que l'initialisation du composant est terminée.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Valider reads dt_debut and dt_fin, which exist only once the first render has
            // produced the pickers, so loading starts here rather than in OnInitializedAsync.
            if (firstRender)
            {
                // Redimensionner la grid
                await ResizeGrid();

                // On charge le composant
                AfterChargerPage();
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }

    /// <summary>
    /// à la fermeture de la page (changement d'URL)
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        try
        {
            // Navigating to any other URL is treated as closing the page, so the pending query
            // token is cancelled here.
            FermerPage();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
        }
    }

    /// <summary>
    /// Fermeture de la page
    /// </summary>
    public async void Dispose()
    {
        try
        {
            // FermerPage may already have run from OnLocationChanged; in that case the token field
            // is null and only the handler removal repeats, and removing a handler that is no
            // longer attached has no effect.
            FermerPage();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }

    /// <summary>
    /// Page fermée
    /// </summary>
    private async void FermerPage()
    {
        try
        {
            // Désabonnement à l'évènement de changement d'emplacement
            NavigationManager.LocationChanged -= OnLocationChanged;

            // Annulation globale si elle est active
            if (m_cancellationToken != null)
            {
                try
                {
                    // Cancelling is skipped when the source has already cancelled itself, for
                    // instance when its timeout elapsed.
                    if (!m_cancellationToken.IsCancellationRequested)
                    {
                        if (!m_cancellationToken.Token.IsCancellationRequested)
                        {
                            m_cancellationToken.Cancel();
                        }
                    }
                }
                catch (ObjectDisposedException) { }

                // Libérez les ressources si nécessaire
                m_cancellationToken.Dispose();
                // Clearing the field makes any later call to FermerPage skip this whole block.
                m_cancellationToken = null;
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
        }
    }

    /// <summary>
    /// Chargement de la page
    /// </summary>
    private async void ChargerPage()
    {
        m_isLoading = true;

        // Example: on any day of month M, m_fin becomes today and m_debut the 1st of month M minus
        // six, which yields seven month columns, M−6 through M.
        try
        {
            // Calcul des dates du....au
            m_fin = DateTime.Today;
            // Récupérer les mouvements des 6 mois précédents le mois en cours au premier jour du mois
            m_debut = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-6);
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

    /// <summary>
    /// Chargement de la page terminée
    /// </summary>
    private async void AfterChargerPage()
    {
        try
        {
            // First load after the first render, using the default period set by ChargerPage.
            await Valider();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }

    /// <summary>
    /// Gérer le redimensionnement de la grid
    /// </summary>
    /// <returns></returns>
    private async Task ResizeGrid()
    {
        try
        {
            // Ajuster la grid pour la remplir la grid hauteur page
            await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
            // Re-renders so the grid takes on the container height that the script function has
            // just set.
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }

    /// <summary>
    /// Full reload shared by the first render, the OK button and Enter in the end picker: it builds
    /// month columns from m_debut and m_fin, orders them, then queries the counts. RecupDonnees
    /// rebuilds m_colonnesMois from the pickers' values, so the columns finally shown come from
    /// there.
    /// </summary>
    private async Task Valider()
    {
        m_isLoading = true;
        try
        {
            // Générer les colonnes dynamiques
            m_colonnesMois = await GenererColonnes(m_debut, m_fin);
            // TrierColonnes is async void, but its sorting runs synchronously, so it finishes
            // before RecupDonnees starts.
            TrierColonnes();
            await RecupDonnees();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
        finally
        {
            // Runs in finally so the grid is fitted to the page and the overlay cleared after a
            // failed load too.
            await ResizeGrid();
            m_isLoading = false;
        }
    }

    /// <summary>
    /// Générer les colonnes en fonction de la période sélectionnée
    /// </summary>
    /// <param name="debut"></param>
    /// <param name="fin"></param>
    /// <returns></returns>
    private async Task<Dictionary<string, string>> GenererColonnes(DateTime debut, DateTime fin)
    {
        try
        {
            Dictionary<string, string> retour = new Dictionary<string, string>();
            // Steps one month at a time from debut while the date stays on or before fin. Example:
            // debut on the 1st of month M−6 and fin in the middle of month M gives seven keys.
            // With debut on the 20th and fin on the 10th of a later month, that last month is left
            // out because its 20th falls after fin. If debut is after fin, the dictionary stays
            // empty.
            for (DateTime dateEcr = debut; dateEcr <= fin; dateEcr = dateEcr.AddMonths(1))
            {
                // mois au format MM/yyyy
                string moisEcr = dateEcr.ToString("MM/yyyy");
                // Key and value hold the same text here; RecupDonnees later replaces the values
                // with month names.
                retour.Add(moisEcr, dateEcr.ToString("MM/yyyy"));
            }
            return retour;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            // After the dialog, the caller receives null instead of a dictionary.
            return null;
        }
    }

    /// <summary>
    /// trier les colonnes en fonction des critères de tri
    /// </summary>
    private async void TrierColonnes()
    {
        try
        {
            // Keys are parsed back to the 1st of their month so the ordering is chronological; as
            // plain strings, January ("01/…") of a later year would sort before December ("12/…")
            // of the earlier one. ToDictionary rebuilds the map in the sorted order, which is the
            // order in which BuildRenderTree emits month columns.
            if (m_affichage_plus_recent_au_plus_ancien)
            {
                // trier les colonnes par date décroissante
                m_colonnesMois = m_colonnesMois
                    .OrderByDescending(c => DateTime.ParseExact(c.Key, "MM/yyyy", CultureInfo.InvariantCulture))
                    .ToDictionary(c => c.Key, c => c.Value);
            }
            else
            {
                // trier les colonnes par date croissante
                m_colonnesMois = m_colonnesMois
                    .OrderBy(c => DateTime.ParseExact(c.Key, "MM/yyyy", CultureInfo.InvariantCulture))
                    .ToDictionary(c => c.Key, c => c.Value);
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }

    private async Task RecupDonnees()
    {
        try
        {
            // Reads the pickers directly rather than m_debut and m_fin; only the year and month of
            // each value are used below.
            DateTime dateDebut = dt_debut.Value;
            // The month of the end date is the last one listed. For example, an end of 31/03
            // lists March last.
            DateTime dateFin = dt_fin.Value;

            // Réinitialisation
            DateTime moisDebut = new DateTime(dateDebut.Year, dateDebut.Month, 1);
            // Both bounds move to the 1st of their month, so the end month is included whatever
            // its day. Example: from the 20th of a month to the 10th of the third month after it
            // gives four months.
            DateTime moisFin = new DateTime(dateFin.Year, dateFin.Month, 1);
            // The columns built by GenererColonnes are discarded and rebuilt here with "MMMM yyyy"
            // labels, whose month names follow the current culture.
            m_colonnesMois.Clear();
            // Starts at moisFin and walks back to moisDebut when newest first, otherwise walks
            // forward from moisDebut, so entries enter the dictionary in display order.
            DateTime dateCourante = m_affichage_plus_recent_au_plus_ancien ? moisFin : moisDebut;
            while (m_affichage_plus_recent_au_plus_ancien ? dateCourante >= moisDebut : dateCourante <= moisFin)
            {
                string moisCle = dateCourante.ToString("MM/yyyy");
                m_colonnesMois[moisCle] = dateCourante.ToString("MMMM yyyy");
                dateCourante = m_affichage_plus_recent_au_plus_ancien ? dateCourante.AddMonths(-1) : dateCourante.AddMonths(1);
            }

            // --- Récupérer tous les journaux comptables actifs, ---
            // --- triés par code, puis compter les mouvements pour chacun sur la période ---

            // 1. Récupérer tous les journaux comptables
            string sqlJournaux = @"SELECT jc_code, jc_intitule
                                       FROM journal_comptable 
                                       WHERE (jc_actif IS NULL OR jc_actif <> 'N')
                                       ORDER BY jc_code ASC";
            // The source cancels itself after the configured number of seconds and is kept in the
            // shared field so FermerPage can cancel the journal query.
            m_cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
            DataTable? listeJournauxAll = await DataService.QueryDataTableAsync(sqlJournaux, m_cancellationToken.Token);
            DataTable? listeJournaux = listeJournauxAll;

            // With no active journal, the method stops after the message and leaves
            // m_liste_ecritures and the grid rows as they were, although the month columns have
            // already been rebuilt.
            if (listeJournaux == null || listeJournaux.Rows.Count <= 0)
            {
                Snackbar.Add("Aucune donnée n'a été récupérée.", Severity.Error);
                Snackbar.Configuration.PositionClass = "mud-snackbar-location-top-center";
                return;
            }

            // A new list replaces the previous rows, so the grid shows only this load's results
            // once it re-renders.
            m_liste_ecritures = new List<LigneEcriture>();
            foreach (DataRow row in listeJournaux.Rows)
            {
                // Créer la ligne pour l'affichage
                LigneEcriture ligne = new LigneEcriture
                {
                    JournalInfos = $"{row["jc_code"]} : {row["jc_intitule"]}",
                    TotalMouvements = 0
                };

                // Re-calculer la boucle de date pour chaque ligne
                DateTime moisDebutPourLigne = m_affichage_plus_recent_au_plus_ancien ? moisFin : moisDebut;
                // Same walk as the column loop, restarted for each journal so every row gets one
                // entry per listed month.
                while (m_affichage_plus_recent_au_plus_ancien ? moisDebutPourLigne >= moisDebut : moisDebutPourLigne <= moisFin)
                {
                    string moisKey = moisDebutPourLigne.ToString("MM/yyyy");

                    // Calculer les dates de début et de fin du mois (de minuit du 1er au premier du mois suivant)
                    DateTime dateDebutRef = moisDebutPourLigne;
                    // The range is half-open (the query uses < @fin), so an entry at any time on
                    // the last day of the month counts once and no entry falls into two months.
                    DateTime dateFinRef = moisDebutPourLigne.AddMonths(1);

                    // Compter les écritures
                    string sqlCompteParJournalMois = @"
                        SELECT COUNT(1) AS nb
                        FROM ecriture_comptable
                        WHERE ec_date_ecr >= @deb AND ec_date_ecr < @fin
                          AND (ec_lt IS NULL OR (ec_lt <> 'J' AND ec_lt <> 'X'))
                          AND ec_journal = @journal";
                    m_cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    // One COUNT per journal and month, run after the journal list: ten journals
                    // over seven months make seventy queries. Entries whose ec_lt is J or X are
                    // left out, while a null ec_lt is counted.
                    DataTable? tableComptageEcr = await DataService.QueryDataTableAsync(sqlCompteParJournalMois,
                                                                                              new
                                                                                              {
                                                                                                  deb = dateDebutRef,
                                                                                                  fin = dateFinRef,
                                                                                                  journal = row["jc_code"]
                                                                                              });
                    // An empty result table counts as zero.
                    int nbEcr = tableComptageEcr.Rows.Count > 0 ? Convert.ToInt32(tableComptageEcr.Rows[0]["nb"]) : 0;
                    ligne.MouvementsParMois[moisKey] = nbEcr;
                    ligne.TotalMouvements += nbEcr;

                    // Passer au mois suivant
                    moisDebutPourLigne = m_affichage_plus_recent_au_plus_ancien ? moisDebutPourLigne.AddMonths(-1) : moisDebutPourLigne.AddMonths(1);
                }

                m_liste_ecritures.Add(ligne);
            }

            // --- Ajouter la ligne de total à la fin ---

            // 4. Ajouter la ligne de total
            LigneEcriture ligneTotal = new LigneEcriture { JournalInfos = "Nb Mouvements total" };

            // Parcourir tous les journaux pour calculer les totaux
            // Utilisez m_liste_ecritures qui contient les lignes de journaux sans totaux
            for (int i = 0; i < m_liste_ecritures.Count; i++)
            {
                // Month counts are summed key by key across the journal rows, and the check below
                // creates a key the first time it appears. Example: journals with 3 and 5 entries
                // in the same month give 8 for that month on the total row.
                LigneEcriture ligne = m_liste_ecritures[i];
                foreach (var mouvementMois in ligne.MouvementsParMois)
                {
                    // S'assurer que la clé existe
                    if (!ligneTotal.MouvementsParMois.ContainsKey(mouvementMois.Key))
                    {
                        ligneTotal.MouvementsParMois[mouvementMois.Key] = 0;
                    }
                    ligneTotal.MouvementsParMois[mouvementMois.Key] += mouvementMois.Value;
                }
            }
            // The grand total is the sum of the per-row totals, which equals the sum of the total
            // row's monthly cells.
            ligneTotal.TotalMouvements = m_liste_ecritures.Sum(l => l.TotalMouvements);
            // Added after the summing loop so the totals read only journal rows and the total row
            // comes last. The column move that follows puts TotalMouvements at index
            // m_colonnesMois.Count + 1: the journal column is index 0 and the months fill 1 to
            // Count, so seven months put it at index 8.
            m_liste_ecritures.Add(ligneTotal);

            // --- Placer la colonne TotalMouvements après les colonnes des mois ---
            await m_grid.ReorderColumnByTargetIndexAsync("TotalMouvements", m_colonnesMois.Count + 1);
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }

    /// <summary>
    ///     sélectionner le texte contenu dans le champ de saisie à la prise du focus
    /// </summary>
    /// <param name="args">param list</param>
    /// <param name="id">Id of html element</param>
    private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
    {
        try
        {
            // Selects the picker's text through the script function, so typing replaces the whole
            // date.
            await JSRuntime.InvokeVoidAsync("selectElement", id);
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }

    /// <summary>
    /// Si Key entré,
    /// Sortir du champ de saisie de la date de début
    /// puis
    /// mettre le focus sur le champ de saisie de la date de fin
    /// </summary>
    /// <param name="args"></param>
    private async void KeyPressed_DatetimeDebut(KeyboardEventArgs args)
    {
        try
        {
            // Enter chains the two pickers: in the start picker it moves on to the end date, and
            // in the end picker it starts the load.
            if (args.Key == "Enter")
            {
                await dt_debut.FocusOutAsync();
                await dt_fin.FocusAsync();
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }

    /// <summary>
    /// Si Key entré,
    /// Déclencher la validation de la saisie
    /// </summary>
    /// <param name="args"></param>
    private async void KeyPressed_DatetimeFin(KeyboardEventArgs args)
    {
        try
        {
            if (args.Key == "Enter")
            {
                // Same full reload as the OK button, using whatever the pickers hold at that
                // moment.
                await Valider();
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }

    /// <summary>
    /// Évènement de Click sur la liste choisir le sens de tri 
    /// </summary>
    /// <param name="args"></param>
    private async void onChange(ChangeEventArgs args)
    {
        try
        {
            // Only the column order changes; the row data are keyed by month, so the grid can
            // redraw them without a new query.
            TrierColonnes();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
        }
    }

    /// <summary>
    /// Construction de l'affichage de la page
    /// </summary>
    /// <param name="builder"></param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position, as render tree diffing expects; the
        // month loop below reuses the same numbers on each pass.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Ecriture par journaux")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", Constantes.m_padding_normal);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "id", "rowElement");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "container-bralezo");

        // Période
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col");
        builder.AddMarkupContent(12, "<label>Période du</label>\r\n\r\n                ");

        // Date de début
        builder.OpenComponent<SfDatePicker<DateTime>>(13);
        builder.AddComponentParameter(14, "ID", "date_deb");
        builder.AddComponentParameter(15, "Placeholder", "Date de début");
        builder.AddComponentParameter(16, "Width", "160px");
        builder.AddComponentParameter(17, "Format", "dd/MM/yyyy");
        builder.AddComponentParameter(18, "EnableMask", true);
        builder.AddComponentParameter(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => KeyPressed_DatetimeDebut(e)));
        // Two-way binding: the picker shows m_debut and writes edits back into it, and
        // GenererColonnes reads that field during Valider.
        builder.AddComponentParameter(20, "Value", m_debut);
        builder.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime valeur) => m_debut = valeur));
        builder.AddComponentParameter(22, "ValueExpression", (Expression<Func<DateTime>>)(() => m_debut));
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DatePickerMaskPlaceholder>(24);
            b.AddComponentParameter(25, "Day", "day");
            b.AddComponentParameter(26, "Month", "month");
            b.AddComponentParameter(27, "Year", "year");
            b.CloseComponent();
            b.AddMarkupContent(28, "\r\n                    ");
            b.OpenComponent<DatePickerEvents<DateTime>>(29);
            b.AddComponentParameter(30, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => DateTimeFocusHandler(args, "date_deb")));
            b.CloseComponent();
        }));
        // Captures the picker for focus handling and for RecupDonnees, which reads its Value.
        builder.AddComponentReferenceCapture(31, reference => dt_debut = (SfDatePicker<DateTime>)reference);
        builder.CloseComponent();
        builder.AddMarkupContent(32, "\r\n                ");
        builder.AddMarkupContent(33, "<label class=\"mx-2\">au</label>\r\n                ");

        // Date de fin
        builder.OpenComponent<SfDatePicker<DateTime>>(34);
        builder.AddComponentParameter(35, "ID", "date_fin");
        builder.AddComponentParameter(36, "Placeholder", "Date de fin");
        builder.AddComponentParameter(37, "Width", "160px");
        builder.AddComponentParameter(38, "Format", "dd/MM/yyyy");
        builder.AddComponentParameter(39, "EnableMask", true);
        builder.AddComponentParameter(40, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => KeyPressed_DatetimeFin(e)));
        // Same two-way binding as the start picker, feeding m_fin.
        builder.AddComponentParameter(41, "Value", m_fin);
        builder.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime valeur) => m_fin = valeur));
        builder.AddComponentParameter(43, "ValueExpression", (Expression<Func<DateTime>>)(() => m_fin));
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DatePickerMaskPlaceholder>(45);
            b.AddComponentParameter(46, "Day", "jour");
            b.AddComponentParameter(47, "Month", "mois");
            b.AddComponentParameter(48, "Year", "année");
            b.CloseComponent();
            b.AddMarkupContent(49, "\r\n                    ");
            b.OpenComponent<DatePickerEvents<DateTime>>(50);
            b.AddComponentParameter(51, "Focus", EventCallback.Factory.Create<Syncfusion.Blazor.Calendars.FocusEventArgs>(this, (Syncfusion.Blazor.Calendars.FocusEventArgs args) => DateTimeFocusHandler(args, "date_fin")));
            b.CloseComponent();
        }));
        builder.AddComponentReferenceCapture(52, reference => dt_fin = (SfDatePicker<DateTime>)reference);
        builder.CloseComponent();
        builder.AddMarkupContent(53, "\r\n\r\n                ");

        // Bouton de validation
        builder.OpenComponent<SfButton>(54);
        // The OK button runs the full reload through Valider.
        builder.AddComponentParameter(55, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Valider));
        builder.AddComponentParameter(56, "class", "btn-theme");
        builder.AddAttribute(57, "ChildContent", (RenderFragment)(b => b.AddContent(58, "OK")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\r\n            ");

        // Sens d'affichage des mois
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "col");
        builder.OpenElement(62, "label");
        builder.AddAttribute(63, "class", "mr-4");
        builder.AddAttribute(64, "for", "m_affichage_plus_recent_au_plus_ancien");
        builder.AddMarkupContent(65, "Affichage du mois le plus récent au plus ancien: ");
        builder.OpenComponent<SfCheckBox<bool>>(66);
        builder.AddComponentParameter(67, "Label", "");
        // The checkbox flips the sort flag through CheckedChanged and re-sorts the columns through
        // onChange.
        builder.AddComponentParameter(68, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, onChange));
        builder.AddComponentParameter(69, "Checked", m_affichage_plus_recent_au_plus_ancien);
        builder.AddComponentParameter(70, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (bool valeur) => m_affichage_plus_recent_au_plus_ancien = valeur));
        builder.AddComponentParameter(71, "CheckedExpression", (Expression<Func<bool>>)(() => m_affichage_plus_recent_au_plus_ancien));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(72, "\r\n\r\n    ");

        // Grille des écritures
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "id", "gridContainer");
        builder.AddAttribute(75, "style", "display: flex; flex-direction: column;");
        builder.OpenComponent<SfGrid<LigneEcriture>>(76);
        builder.AddComponentParameter(77, "ID", "grid");
        // A new list assigned by RecupDonnees becomes the grid's data source on the next render.
        builder.AddComponentParameter(78, "DataSource", m_liste_ecritures);
        builder.AddComponentParameter(79, "Height", "100%");
        builder.AddComponentParameter(80, "Width", "100%");
        builder.AddComponentParameter(81, "GridLines", GridLine.Default);
        builder.AddComponentParameter(82, "RowHeight", Constantes.m_hauteur_ligne_grid_sel);
        builder.AddComponentParameter(83, "AllowSorting", true);
        builder.AddComponentParameter(84, "AllowFiltering", true);
        builder.AddComponentParameter(85, "AllowResizing", true);
        builder.AddComponentParameter(86, "AllowPaging", false);
        builder.AddComponentParameter(87, "AllowReordering", true);
        builder.AddComponentParameter(88, "AllowSelection", true);
        builder.AddComponentParameter(89, "AllowExcelExport", true);
        builder.AddComponentParameter(90, "AllowPdfExport", true);
        builder.AddComponentParameter(91, "EnableHover", true);
        builder.AddAttribute(92, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<GridFilterSettings>(93);
            b.AddComponentParameter(94, "Type", Syncfusion.Blazor.Grids.FilterType.Excel);
            b.CloseComponent();
            b.AddMarkupContent(95, "\r\n            ");
            b.OpenComponent<GridEvents<LigneEcriture>>(96);
            b.CloseComponent();
            b.AddMarkupContent(97, "\r\n            ");
            b.OpenComponent<GridSelectionSettings>(98);
            b.AddComponentParameter(99, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Both);
            b.AddComponentParameter(100, "Type", Syncfusion.Blazor.Grids.SelectionType.Single);
            b.CloseComponent();
            b.AddMarkupContent(101, "\r\n\r\n            ");

            b.OpenComponent<GridTemplates>(102);
            b.AddAttribute(103, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => b3 =>
            {
                b3.AddMarkupContent(104, "<span>Aucune écriture n'a été trouvée.</span>");
            }));
            b.CloseComponent();
            b.AddMarkupContent(105, "\r\n\r\n            ");

            b.OpenComponent<GridColumns>(106);
            b.AddAttribute(107, "ChildContent", (RenderFragment)(b3 =>
            {
                // Colonne du journal
                b3.OpenComponent<GridColumn>(108);
                // Leftmost column, index 0, which the index used for the total column relies on.
                b3.AddComponentParameter(109, "Field", "JournalInfos");
                b3.AddComponentParameter(110, "HeaderText", "Journal");
                b3.AddComponentParameter(111, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b3.AddComponentParameter(112, "Width", "280");
                b3.AddComponentParameter(113, "MinWidth", "280");
                b3.CloseComponent();

                // Une colonne par mois
                foreach (KeyValuePair<string, string> mois in m_colonnesMois)
                {
                    // Copied into a local so each column's template compares against its own
                    // month.
                    string moisCle = mois.Key;
                    b3.OpenComponent<GridColumn>(114);
                    // Every month column is bound to the same dictionary property; the template
                    // below picks this month's value out of it.
                    b3.AddComponentParameter(115, "Field", "MouvementsParMois");
                    // The header shows the MM/yyyy key rather than the month name stored as the
                    // dictionary value.
                    b3.AddComponentParameter(116, "HeaderText", moisCle);
                    b3.AddComponentParameter(117, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                    b3.AddComponentParameter(118, "Width", "150");
                    b3.AddComponentParameter(119, "MinWidth", "150");
                    b3.AddAttribute(120, "Template", (RenderFragment<object>)(context => b4 =>
                    {
                        // Joins, over all of the row's months, the count where the key matches and
                        // empty text elsewhere; since keys are unique, this yields that month's
                        // count, or nothing if the row lacks the key. Example: counts {month A: 4,
                        // month B: 0} in month B's column give "" + "0" = "0".
                        LigneEcriture ligne = context as LigneEcriture;
                        IEnumerable<string> valeurs = ligne.MouvementsParMois
                            .Select(kvp => kvp.Key == moisCle ? kvp.Value.ToString() : "");
                        b4.OpenElement(121, "p");
                        b4.AddContent(122, string.Join("", valeurs));
                        b4.CloseElement();
                    }));
                    b3.CloseComponent();
                }

                // Colonne du total
                b3.OpenComponent<GridColumn>(123);
                // RecupDonnees moves this column after the month columns once the data are loaded.
                b3.AddComponentParameter(124, "Field", "TotalMouvements");
                b3.AddComponentParameter(125, "HeaderText", "Nb Mouvements");
                b3.AddComponentParameter(126, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                b3.AddComponentParameter(127, "Width", "200");
                b3.AddComponentParameter(128, "MinWidth", "200");
                b3.CloseComponent();
            }));
            b.CloseComponent();
        }));
        // Reference used by RecupDonnees to reorder the total column.
        builder.AddComponentReferenceCapture(129, reference => m_grid = (SfGrid<LigneEcriture>)reference);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Indicateur de chargement
        if (m_isLoading)
        {
            // Full-screen, semi-transparent layer with a spinner, rendered while m_isLoading is
            // true; the setter's re-render adds and removes it.
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
            builder.OpenComponent<MudProgressCircular>(132);
            builder.AddComponentParameter(133, "Color", MudBlazor.Color.Secondary);
            builder.AddComponentParameter(134, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }
}
