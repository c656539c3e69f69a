/*
 * Computes a VAT return for a chosen period from the accounting entries in the database, shows it
 * as a grid of form rows, and on saving posts the declaration and its balancing entries to journal
 * TV, then prints a PDF and may e-mail it. Control starts at OnInitializedAsync, which runs
 * ChargerPage; that asks for the period in RecupererPériodeDecl, checks it in Verif_periode (which
 * may delete later declarations through AnnulerDecl), reads the deduction percentage and builds
 * the grid in ChargerDecl. ChargerDecl leaves its results in tab_tva and the tot_ and tva_ fields,
 * and Enregistrer posts exactly those values, so saving is meaningful only after a load.
 * ChargerPage, AnnulerDecl, ChargerDecl, Rajouter665 and Enregistrer each start by replacing
 * m_cancellationToken with a fresh timed source, and FermerPage cancels and disposes the current
 * one when the page is left or disposed.
 */
using Blazored.LocalStorage;
using ExcelDataReader;
using ExcelDataReader.Log;
using Ionic.Zlib;
using MudBlazor;
using Serilog;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using System.Collections;
using System.Data;
using System.Net.Http;
using System.Net.Mail;
using System.Reflection;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Compta;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Providers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.JSInterop;
using BraleZo.Siteweb.Services;
using System.Data.Common;
using BraleZo.Siteweb.Helper;
using Dapper;
using ClosedXML.Excel;
using BraleZo.Siteweb.Components.Layout;

namespace BraleZo.Siteweb.Components.Pages.Compta.TVA;

/// <summary>
/// Page de déclaration de TVA
/// </summary>
[Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
[Route("/declaration_tva")]
public class PageDeclarationTVA : ComponentBase, IDisposable
{
    #region attributs
    /// <summary>
    /// Rows shown in the grid and exported to PDF and Excel, in the order ChargerDecl appends them.
    /// Heading and label rows carry Id_tva -1 and no amounts, while rate rows carry the id of the
    /// first rate met for their declaration code.
    /// </summary>
    private List<LigneDeclarationTva> m_liste = new List<LigneDeclarationTva>();
    /// <summary>
    /// VAT rates from Tva.RecupererTva; ChargerDecl reads Tva_id, Tva_taux and Tva_code_decl of
    /// each to query the sales accounts and to group rates by declaration code.
    /// </summary>
    private List<Tva> m_liste_tva = new List<Tva>();
    private bool m_showCloseIcon;
    /// <summary>
    /// Start of the declared period; ChargerDecl uses it only as the lower bound of the fuel sales,
    /// all other amounts being cumulative balances.
    /// </summary>
    private DateTime m_Debut = DateTime.Today;
    /// <summary>
    /// End of the declared period, inclusive: queries bound entries with ec_date_ecr &lt; m_Fin + 1
    /// day, and Enregistrer dates both the decl_tva rows and the journal TV entries on it, which is
    /// also the date from which AnnulerDecl deletes.
    /// </summary>
    private DateTime m_Fin = DateTime.Today;
    /// <summary>
    /// Timed cancellation source for the current database work; a new one is assigned at the start
    /// of each loading or writing step, and FermerPage cancels, disposes and clears whichever is in
    /// place.
    /// </summary>
    private CancellationTokenSource m_cancellationToken;
    /// <summary>
    /// Shown above the grid and reused as the base of the PDF and Excel file names;
    /// RecupererPériodeDecl writes the chosen dates into it.
    /// </summary>
    private string m_titre = "Déclaration TVA";
    /// <summary>
    /// Aggregate filled by ChargerDecl, keyed by declaration code (Tva_code_decl), each value a
    /// LigneDeclarationTva with the period base and VAT of all rates sharing that code. The entry
    /// keyed "05" feeds the non-taxable row E2 and is left out of the taxed rows, and Enregistrer
    /// writes one decl_tva row per key.
    /// </summary>
    private Hashtable tab_tva = new Hashtable();
    /// <summary>
    /// Tolerance between the computed collected VAT and the 44571000 balance: a gap of 2 or more,
    /// e.g. 1200 computed against 1203 booked, adds the anomaly rows and makes the booked balance
    /// the amount due, while a gap of 1 is accepted silently.
    /// </summary>
    private int limite_regul = 2;
    /// <summary>
    /// Backing field of the m_isLoading property, whose setter also re-renders on each change.
    /// </summary>
    private bool m_isloading = false;
    /// <summary>
    /// Deduction percentage from EcritureComptable.Calcul_prorata at the end date; it scales the
    /// 44566200 deduction when the prorata rule applies and is shown on its own grid row.
    /// </summary>
    private decimal prorata = 0;
    private readonly object _lock = new object();
    /// <summary>
    /// Gross VAT due (row 16), including tva_rever; when the 44571000 check fails it starts from
    /// the booked balance instead of the computed total. Enregistrer credits it to 44551000.
    /// </summary>
    private decimal tot_mt_tva = 0;
    /// <summary>
    /// Sum of the non-negative parts among tva_dedbs, tva_dedimmo and tva_cred, rounded to whole
    /// units; compared with tot_mt_tva to choose between net VAT due and a VAT credit.
    /// </summary>
    private decimal tot_ded = 0;
    /// <summary>
    /// Row 20: rounded sum of tva_662 and tva_66; when negative it turns into VAT to pay back
    /// instead of a deduction.
    /// </summary>
    private decimal tva_dedbs = 0;
    /// <summary>
    /// Row 19: net debit balance of the 44562xxx accounts, i.e. fixed-asset VAT not yet cleared by
    /// an earlier declaration.
    /// </summary>
    private decimal tva_dedimmo = 0;
    /// <summary>
    /// Row 22: net debit balance of the 44567xxx accounts, the credit carried from earlier
    /// declarations.
    /// </summary>
    private decimal tva_cred = 0;
    /// <summary>
    /// Prorata adjustment of 44566200 that Enregistrer posts against 67170000 when negative or
    /// 77170000 when positive. Only the prorata branch of ChargerDecl sets it; in the other branch
    /// it keeps its current value, 0 at start.
    /// </summary>
    private decimal tva_regul_pro = 0;
    /// <summary>
    /// Amount of 44566200 deducted this time: in the prorata branch the prorated gross VAT less
    /// what earlier declarations already deducted, otherwise the account's net debit balance.
    /// Enregistrer posts its opposite on 44566200.
    /// </summary>
    private decimal tva_662 = 0;
    /// <summary>
    /// Net debit balance of 44566000 (stations) or of 44566xxx without 44566200 (other companies),
    /// rounded; Enregistrer clears it on 44566000.
    /// </summary>
    private decimal tva_66 = 0;
    /// <summary>
    /// VAT to pay back (row 15): the negated sum of whichever of tva_dedbs, tva_dedimmo and
    /// tva_cred are negative. It is added to tot_mt_tva, and Enregistrer leaves it out of the
    /// 44571000 debit.
    /// </summary>
    private decimal tva_rever = 0;
    /// <summary>
    /// Reference handed to the JavaScript keyboard handler so it can call OnKeyDown; created on
    /// first render and disposed in DisableKeyboardEvents.
    /// </summary>
    private DotNetObjectReference<PageDeclarationTVA> m_dotNetHelper;
    private bool isSelecting;
    #endregion

    #region proprietes
    /// <summary>
    /// grille
    /// </summary>
    private SfGrid<LigneDeclarationTva> m_grid { get; set; }
    #endregion



    #region Initialisation
    /// <summary>
    /// initialisation classe
    /// </summary>
    /// <returns></returns>
    protected async override Task OnInitializedAsync()
    {
        try
        {
            await base.OnInitializedAsync();

            // Subscribing here lets any navigation away run FermerPage; FermerPage removes the
            // handler again, so the same instance does not react to later navigations.
            NavigationManager.LocationChanged += OnLocationChanged;

            // ChargerPage is async void and is not awaited: initialization completes and the page
            // renders while the period dialog and the load are still running. Errors of that work
            // are caught inside ChargerPage, not by the catch below.
            ChargerPage();

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true);
        }
    }
    /// <summary>
    /// Resizing and key registration need the rendered page, so they run once, after the first
    /// render only.
    /// </summary>
    protected async override Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Later renders return at once, so the keyboard handler is registered a single time
            // per page instance.
            if (!firstRender)
                return;

            await ResizeGrid();

            await InitKeyboardEvents();

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }
    }

    /// <summary>
    /// changement de location
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnLocationChanged(object sender, LocationChangedEventArgs e)
    {
        try
        {
            // Leaving the page stops its work: pending queries are cancelled and the keyboard
            // handler is unregistered.
            FermerPage();

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true);
        }
    }

    /// <summary>
    /// libération de ressources
    /// </summary>
    public async void Dispose()
    {
        try
        {
            // Dispose and OnLocationChanged can both run FermerPage; the second run finds
            // m_cancellationToken null and skips the cancel block.
            FermerPage();

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }
    }

    /// <summary>
    /// fermeture du programme
    /// </summary>
    private async void FermerPage()
    {

        try
        {
            // Removing a handler that is no longer attached has no effect, which covers Dispose
            // following a navigation.
            NavigationManager.LocationChanged -= OnLocationChanged;

            // Cancelling first signals any operation still holding the token; disposing afterwards
            // releases the timer set by CancelAfter.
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
                    // Ignorer si le CancellationTokenSource a déjà été disposé
                }
                m_cancellationToken.Dispose();
                // Clearing the field keeps a later call from cancelling or disposing the same
                // source again.
                m_cancellationToken = null;
            }

            // Unregisters the JavaScript key handler and releases m_dotNetHelper.
            await DisableKeyboardEvents();



        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true);

        }
    }

    /// <summary>
    /// chargement des données de la page
    /// </summary>
    private async void ChargerPage()
    {

        // The property setter re-renders, so the loading overlay appears at once.
        m_isLoading = true;

        try
        {

            m_cancellationToken = new CancellationTokenSource();
            // The timeout is Constantes.m_timeOut_requete seconds; ChargerDecl replaces this
            // source when the load itself starts.
            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

            // Date dialog, checks and load all happen inside this call, including any repeated
            // dialogs.
            await RecupererPériodeDecl();

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }
        finally
        {
            // RecupererPériodeDecl already clears the flag; this also covers a failure raised
            // before it is reached.
            m_isLoading = false;
        }

    }

    /// <summary>
    /// regler la taille de la grille
    /// </summary>
    private async Task ResizeGrid()
    {

        try
        {
            // Calls a JavaScript function of the page; the re-render afterwards lets the grid take
            // the new size.
            await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");

            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }
    }

    /// <summary>
    /// récupérer la période de décompte de TVA
    /// </summary>
    /// <returns></returns>
    private async Task RecupererPériodeDecl()
    {
        // Nothing is loaded when Determine_periode returns false or the date dialog is cancelled;
        // the grid then stays empty.
        m_isLoading = true;
        try
        {
            // déterminer la période à déclarer
            //-------------------------------
            if (await DeclarationTva.Determine_periode(DataService, DialogService))
            {
                // The period starts the day after the last declaration, e.g. a last declaration on
                // 31/03 gives 01/04; the proposed end is the next due declaration date.
                m_Debut = DeclarationTva.Tva_Dern_decl.AddDays(1);
                m_Fin = DeclarationTva.Tva_Prochaine_decl;

                // On ouvre un dialogue modal en lui passant les paramètres dans le deuxième paramètre.
                var dialog = await DialogService.ShowAsync<DialogSelectionIntervalleDates>("Choix dates",
                    new DialogParameters {
                        ["m_debut"] = m_Debut,
                        ["m_fin"] = m_Fin
                    },
                    new MudBlazor.DialogOptions
                    {
                        BackdropClick = false,
                        CloseButton = false,
                        MaxWidth = MaxWidth.Large
                    });

                // A null result means the dialog was closed without choosing dates, which ends the
                // flow here.
                var result = await dialog.GetReturnValueAsync<IntervalleDates>();
                if (result != null)
                {
                    m_Debut = result.Debut;
                    m_Fin = result.Fin;

                    // vérif
                    if (await Verif_periode())
                    {
                        // The percentage is taken at the end date before loading, because
                        // ChargerDecl needs it for 44566200 and shows it on its own row.
                        prorata = await EcritureComptable.Calcul_prorata(m_Fin, DataService, DialogService);
                        m_titre = "Déclaration de TVA du " + m_Debut.ToShortDateString() + " au " + m_Fin.ToShortDateString();
                        // Reached only when Verif_periode returns true; on an invalid or refused
                        // period Verif_periode has already asked again itself.
                        await ChargerDecl();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }
        finally
        {
            m_isLoading = false;
        }
    }

    /// <summary>
    /// verifier les dates saisies
    /// </summary>
    /// <returns>true: date valides sinon false</returns>
    private async Task<bool> Verif_periode()
    {
        // Stays true when the end date is after the last declaration, so such a period is loaded
        // without any question.
        bool res = true;

        try
        {
            //verif intervalle de date
            if (m_Debut >= m_Fin)
            {
                // Equal dates are rejected as well: a period from 01/04 to 01/04 triggers this
                // message.
                await MessageService.AfficherMessage("Erreur", "LA DATE DE DEBUT DOIT ETRE INFERIEURE A LA DATE DE FIN");

                // The nested call repeats the dialog and the check, and loads the new choice
                // itself if it passes.
                await RecupererPériodeDecl();
                return false;
            }

            // déclaration deja faites
            if (m_Fin <= DeclarationTva.Tva_Dern_decl)
            {
                // on pose la question oui/non

                if (await MessageService.PoserQuestionOuiNon("DECLARATION DEJA FAITE", "Une déclaration a déjà été faite après cette date ! \nVoulez vous l'annuler ?", "Oui", "Non"))
                {
                    // Reached when the end date is on or before the last declaration, e.g. an end
                    // of 31/05 with a declaration dated 30/06. Loading proceeds only if
                    // AnnulerDecl deleted the later declarations.
                    if (await AnnulerDecl())
                    {
                        res = true;
                    }
                    else
                    {
                        res = false;
                    }
                }
                else
                {
                    // A refusal asks for the period again. The nested call loads the chosen
                    // period, so the caller does not load it a second time.
                    await RecupererPériodeDecl();
                    res = false;

                }
            }

            return res;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            // A failure counts as an invalid period, so nothing is loaded.
            return false;
        }
    }

    /// <summary>
    /// annuler les déclaration postérieures
    /// </summary>
    /// <returns></returns>
    private async Task<bool> AnnulerDecl()
    {
        // Deletes every declaration from m_Fin on, after a lock-date check and a confirmation;
        // returns true only when the deletion was committed.
        m_isLoading = true;

        try
        {
            // date verrou
            if (m_Fin <= Societe.Societe_en_cours.Soc_verrou)
            {
                // Soc_verrou is nullable: with no lock date the lifted comparison is false and the
                // deletion may go ahead; with a lock on 30/06, any end date on or before 30/06 is
                // refused.
                await MessageService.AfficherMessage("Erreur date", "L'exercice a été verouillé jusqu'au " + Societe.Societe_en_cours.Soc_verrou!.Value.ToShortDateString() + ".\nVous ne pouvez pas toucher aux ecriture avant cette date !");
                return false;
            }
            // appel du questionnaire

            if (await MessageService.PoserQuestionOuiNon("ANNULATION DECLARATION", "Êtes vous sûr(e) de vouloir annuler les déclaration de TVA " +
                 " postérieures au " + m_Fin.ToShortDateString() + " ? ", "Oui", "Non"))
            {

                // A fresh timed source for the two deletions.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                try
                {

                    // commencer une transaction
                    //--------------------------
                    await DataService.BeginTransactionAsync();

                    // Both deletions use >= @dat, so the declaration dated exactly on m_Fin goes
                    // as well as later ones: with m_Fin 31/05, rows dated 31/05 and after are
                    // removed.
                    Dictionary<string, object> params_sql = new Dictionary<string, object>
                    {
                        { "dat",m_Fin.Date }
                    };

                    // Effacer Ecritures comptables 
                    string sql = "delete from ecriture_comptable where ec_journal='TV'  and ec_date_ecr>=@dat and ec_exo_cpt is null";
                    // Only TV-journal entries with no ec_exo_cpt are deleted, which is the journal
                    // and state Enregistrer writes its entries with.
                    await DataService.ExecuteAsync(sql, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);


                    // Effacer decl_tva
                    sql = "delete from decl_tva where dt_date>=@dat";
                    // ChargerDecl subtracts the sum of decl_tva rows as already declared, so
                    // removing them brings the deleted periods back into the next computed period.
                    await DataService.ExecuteAsync(sql, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                    // valider la transaction
                    //-----------------------
                    DataService.CommitTransaction();

                    await MessageService.AfficherMessage("", "Annulation des déclarations de TVA postérieure au " + m_Fin.ToShortDateString() + " effectuée !");
                    // True lets Verif_periode allow the load of the chosen period.
                    return true;

                }
                catch (Exception ex)
                {
                    // Undoes both deletions together, so the entries and the declaration rows stay
                    // in step.
                    DataService.RollbackTransaction();
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
                    return false;
                }
            }
            else
            {
                // Declining the confirmation also stops the load.
                return false;
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            return false;
        }
        finally
        {
            m_isLoading = false;
        }

    }

    /// <summary>
    /// charger le tableau des decomptes de tva en mode décaissement ou encaissement
    /// </summary>
    private async Task ChargerDecl()
    {
        // Builds the declaration: per-rate bases from cumulative account totals less what decl_tva
        // already holds, fuel sales of the period, the check against 44571000, the deductible
        // parts and the final balance, appending the form rows to m_liste.
        m_isLoading = true;

        try
        {
            // on efface le tableau
            tab_tva.Clear();

            // Timed source for this load; Rajouter665 and the seeding step below may replace it
            // again.
            m_cancellationToken = new CancellationTokenSource();
            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));


            try
            {

                // trouver le début de l'exercice comptable en cours
                string sql = "select min(ec_debut) as deb from exercice_comptable where ec_cloture is null";

                // Earliest start among fiscal years with no closing date; an empty result stops
                // the load with a message.
                DataTable? dt = await DataService.QueryDataTableAsync(sql, null);
                if (dt == null || dt.Rows.Count == 0)
                {
                    await MessageService.AfficherMessage("Erreur exercice comptable", "Pas d'exercice comptable défini !!! Vous devez le faire d'abord");
                    return;
                }
                DateTime dern_deb_exo = Convert.ToDateTime(dt.Rows[0]["deb"]);
                sql = "select * from compte_tva_decl";
                // compte_tva_decl lists account prefixes whose entries are added to the
                // 70000000-70999999 sales range in the base queries.
                DataTable dt_comptes = await DataService.QueryDataTableAsync(sql, null);
                // Prefix 665 must be present. Both outcomes of Rajouter665 end the page here, its
                // success message asking for the declaration to be started again.
                if (dt_comptes.Select("ctva_num=665").Length == 0)
                {
                    await MessageService.AfficherMessage("Erreur", "Ajout des compte escompte 665 a faire");
                    if (await Rajouter665() == false)
                    {
                        Dispose();
                        return;
                    }
                    Dispose();
                    return;
                }
                string st_compte = "";
                string mini, maxi;
                // Each prefix becomes an 8-digit range: mini pads with zeros and maxi with nines,
                // so 665 gives ec_poste from 66500000 to 66599999. A prefix of 8 digits or more is
                // used unchanged for both ends.
                foreach (DataRow rep in dt_comptes.Rows)
                {
                    mini = rep["ctva_num"].ToString()!;
                    maxi = rep["ctva_num"].ToString()!;
                    while (mini.Length < 8)
                    {
                        mini += "0";
                        maxi += "9";
                    }
                    // seules des valeurs numériques sont insérées dans la requête
                    if (!decimal.TryParse(mini, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out _)
                        || !decimal.TryParse(maxi, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out _))
                        continue;
                    // Each range is OR-ed onto the sales range inside the parentheses of stC and
                    // stD.
                    st_compte += " or (ec_poste>=" + mini + " and ec_poste<=" + maxi + " ) ";

                }

                m_liste_tva = await Tva.RecupererTva(DataService, DialogService);

                // Credits on the sales and prefix ranges dated before @dat whose 7th character of
                // the 8-character account (1-based substring) equals @tva, e.g. 70710023 goes with
                // rate id 2. There is no lower date bound, so the sum is cumulative since the
                // first entry.
                string stC = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                           " from ecriture_comptable where ec_deb_cred='C' " +
                            " and ( (ec_poste>=70000000 and ec_poste<71000000) " + st_compte + " ) " +
                           " and ec_date_ecr<@dat " + " and " +
                           " substring(cast(ec_poste as char(8)),7,1)=@tva ";

                // Same filter on debits; credits minus debits gives the net cumulative base of one
                // rate. With prefix 665, account 66500000 has 0 as 7th character and so counts
                // under rate id 0.
                string stD = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                 " from ecriture_comptable where ec_deb_cred='D' " +
                  " and ( (ec_poste>=70000000 and ec_poste<71000000) " + st_compte + " ) " +
                 " and ec_date_ecr<@dat " + " and " +
                 " substring(cast(ec_poste as char(8)),7,1)=@tva ";

                // Parameters of the seeding inserts, all dated on the last declaration.
                Dictionary<string, object> params_decl = new Dictionary<string, object>()
                {
                    {"dt_date",DeclarationTva.Tva_Dern_decl },
                    {"dt_taux_tva",null },
                    {"dt_base_ht",null },
                    {"dt_tva",null },
                };



                // dat is the exclusive upper date, tva the rate id as text and debcarb the start
                // of the fuel sales window.
                Dictionary<string, object> params_sel = new Dictionary<string, object>()
                {
                    {"dat",null },
                    {"tva",null },
                    {"debcarb",null }
                };

                // recuperation des décomptes déjà faites
                List<Decl_tva> m_list_decl = await Decl_tva.RecupererListeDeclTva(DataService, DialogService);
                // With no declaration rows at all, one row per rate is first written at the last
                // declaration date, holding the cumulative base up to and including that date; the
                // subtraction below then leaves only what was booked after it. A failure rolls
                // these inserts back in the inner catch.
                if (m_list_decl.Count == 0)
                {
                    // on decompte
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                    // commencer une transaction
                    //--------------------------
                    await DataService.BeginTransactionAsync();

                    foreach (var rep in m_liste_tva!)
                    {
                        // The day after the last declaration, so entries dated on that day are
                        // included by the strict < in the queries.
                        params_sel["dat"] = DeclarationTva.Tva_Dern_decl.Date.AddDays(1);
                        params_sel["tva"] = rep.Tva_id.ToString();
                        // total credits 

                        decimal base_ht = (await DataService.QueryAsync<decimal>(stC, params_sel)).First();

                        // total debit

                        base_ht -= (await DataService.QueryAsync<decimal>(stD, params_sel)).First();

                        // sauver dans la table des decl
                        sql = "insert into decl_tva " +
                           " (dt_date,dt_taux_tva,dt_base_ht,dt_tva) " +
                              " values (@dt_date,@dt_taux_tva,@dt_base_ht,@dt_tva) ";
                        params_decl["dt_date"] = DeclarationTva.Tva_Dern_decl;
                        params_decl["dt_taux_tva"] = rep.Tva_id;
                        params_decl["dt_base_ht"] = base_ht;
                        // VAT rounded to whole units with midpoints away from zero: a base of
                        // 1002.50 at 20 % gives 200.5, stored as 201.
                        params_decl["dt_tva"] = Math.Round(base_ht * rep.Tva_taux / 100, 0, MidpointRounding.AwayFromZero);
                        await DataService.ExecuteAsync(sql, m_cancellationToken.Token, params_decl, DataService.m_currentTransaction);

                    }
                    // valider la transaction
                    //-----------------------
                    DataService.CommitTransaction();

                    // relire la liste des décl
                    m_list_decl = await Decl_tva.RecupererListeDeclTva(DataService, DialogService);
                }

                // determiner les lignes du tableau

                decimal base_decl = 0;
                decimal tva_decl = 0;
                IEnumerable<decimal> L;
                // Rates are taken in declaration code order; the first rate met for a code creates
                // its tab_tva entry with that rate's id and percentage, and later rates with the
                // same code add to it.
                foreach (var dr in m_liste_tva!.OrderBy(x => x.Tva_code_decl))
                {
                    // calcul des HT et montant tva
                    //-----------------------------
                    params_sel["dat"] = m_Fin.AddDays(1);
                    // The upper bound is the day after m_Fin, e.g. 01/07 for an end on 30/06, so
                    // entries of the last day count.
                    params_sel["tva"] = dr.Tva_id.ToString();

                    // total credits 
                    IEnumerable<decimal> L1 = await DataService.QueryAsync<decimal>(stC, params_sel);

                    decimal base_ht = L1.First();

                    // total debit
                    IEnumerable<decimal> L2 = await DataService.QueryAsync<decimal>(stD, params_sel);

                    // Net cumulative base of this rate up to the end date.
                    base_ht -= L2.First();

                    // regroupement des ligne du tableau des décomptes de tva
                    //-------------------------------------------------------
                    base_decl = 0; tva_decl = 0;
                    // Everything already declared for this rate id, seeding row included. Example:
                    // a cumulative base of 9500 with 8000 already declared leaves a period base of
                    // 1500.
                    foreach (var rep in m_list_decl.Where(x => x.Dt_taux_tva == dr.Tva_id).ToList())
                    {
                        base_decl += rep.Dt_base_ht;
                        tva_decl += rep.Dt_tva;
                    }
                    string cle = dr.Tva_code_decl;
                    // A rate without declaration code stops the load and asks the browser to close
                    // the window.
                    if (cle.Trim() == "")
                    {
                        await MessageService.AfficherMessage("Erreur", "Vous devez définir le code TVA pour la declaration !");
                        await JSRuntime.InvokeVoidAsync("window.close");
                        return;
                    }
                    // For a merged rate the base added is its rounded period base, while its VAT
                    // is its rounded cumulative VAT less the VAT already declared; a new entry
                    // takes its percentage of the period base. At 20 % with a cumulative base of
                    // 1500 and 1000 / 200 declared, both give 100.
                    if (tab_tva.ContainsKey(cle))
                    {
                        ((LigneDeclarationTva)tab_tva[cle]!).Base_ht += Math.Round(base_ht - base_decl, 0, MidpointRounding.AwayFromZero);
                        ((LigneDeclarationTva)tab_tva[cle]!).Mt_tva += Math.Round(dr.Tva_taux * base_ht / 100, 0, MidpointRounding.AwayFromZero) - tva_decl;
                    }
                    else
                    {
                        tab_tva.Add(cle, new LigneDeclarationTva
                        {
                            Id_tva = dr.Tva_id,
                            Code_decl = dr.Tva_code_decl,
                            Taux = dr.Tva_taux,
                            Base_ht = Math.Round(base_ht - base_decl, 0, MidpointRounding.AwayFromZero),
                            Mt_tva = Math.Round(dr.Tva_taux * (base_ht - base_decl) / 100, 0, MidpointRounding.AwayFromZero)
                        });
                    }
                }

                // carburants
                params_sel["debcarb"] = m_Debut;

                // Net fuel sales on the six listed accounts, limited to the period (from m_Debut
                // up to the day after m_Fin), unlike the cumulative rate bases.
                string st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                   " from ecriture_comptable where ec_deb_cred='C' " +
                    " and ( ec_poste = 70700103 " + // ES95
                        " or  ec_poste =70700102 " + // ES98, ES E85
                        " or  ec_poste =70700106 " + // gazole
                        " or  ec_poste =70700107 " + // GNR
                        " or  ec_poste =70700108 " + // ADBLUE
                        " or  ec_poste =70700109)" + // GAZOLE TT
                       " and ec_date_ecr<@dat" + " and ec_date_ecr>=@debcarb";
                IEnumerable<decimal> enr = await DataService.QueryAsync<decimal>(st, params_sel);
                decimal CaCarb = enr.First();
                st = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end " +
                 " from ecriture_comptable where ec_deb_cred='D' " +
                   " and ( ec_poste = 70700103 " + // ES95
                        " or  ec_poste =70700102 " + // ES98, ES E85
                        " or  ec_poste =70700106 " + // gazole
                        " or  ec_poste =70700107 " + // GNR
                        " or  ec_poste =70700108 " + // ADBLUE
                        " or  ec_poste =70700109)" + // GAZOLE TT
                        " and ec_date_ecr<@dat" + " and ec_date_ecr>=@debcarb";
                IEnumerable<decimal> fac = await DataService.QueryAsync<decimal>(st, params_sel);

                // Net fuel sales, used only for station companies.
                CaCarb = CaCarb - fac.First();

                // preparation de l'affichage
                //---------------------------
                var ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "A - MONTANT DES OPERATIONS REALISEES" };
                // Heading rows carry Id_tva -1 and no amount; the grid and the exports show them
                // as labels with empty amount cells.
                m_liste.Add(ligne);
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "OPERATIONS TAXEES (HT)" };
                m_liste.Add(ligne);
                // Kept in a variable because its base (row A1) is only known after the rate rows
                // are summed further down.
                LigneDeclarationTva lignev = new LigneDeclarationTva { Id_tva = -1, Code_decl = "A1   Ventes, prestations de services" };
                m_liste.Add(lignev);

                // autres opérations non imposables

                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "OPERATIONS NON TAXEES" };
                m_liste.Add(ligne);

                // Needs a rate whose declaration code is 05: without that entry the lookup gives
                // null, the property access throws and the inner catch reports it.
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "E2   Autres opérations non imposables", Base_ht = ((LigneDeclarationTva)tab_tva["05"]!).Base_ht};
                m_liste.Add(ligne);
                // For a station the net fuel sales move from E2 to F4: an 05 base of 50000 with
                // 30000 of fuel gives E2 20000 and F4 30000.
                if (Societe.Societe_en_cours.Soc_type_societe == "station")
                {
                    ligne.Base_ht -= CaCarb;
                    ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "F4   Mises à la consommation de produits pétroliers", Base_ht = CaCarb };
                    m_liste.Add(ligne);
                }

                // DECOMPTE DE LA TVA A PAYER

                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "B - DECOMPTE DE LA TVA A PAYER" };
                m_liste.Add(ligne);
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "TVA BRUTE" };
                m_liste.Add(ligne);


                // les TVA
                decimal tot_base_ht = 0;
                // tot_mt_tva is a field Enregistrer reads, so it is reset before summing.
                tot_mt_tva = 0;

                foreach (string rep in tab_tva.Keys)
                {

                    // The 05 entry and codes with a zero period base get no row and are left out
                    // of the totals.
                    if ((rep != "05") && (((LigneDeclarationTva)tab_tva[rep]!).Base_ht != 0)) // on ignore la ligne 05
                    {
                        ligne = new LigneDeclarationTva
                        {
                            Id_tva = ((LigneDeclarationTva)tab_tva[rep]!).Id_tva,
                            Code_decl = rep + "   Taux " + ((LigneDeclarationTva)tab_tva[rep]!).Taux!.Value.ToString("N2") + " % ",
                            Taux = ((LigneDeclarationTva)tab_tva[rep]!).Taux,
                            Base_ht = ((LigneDeclarationTva)tab_tva[rep]!).Base_ht,
                            Mt_tva = ((LigneDeclarationTva)tab_tva[rep]!).Mt_tva
                        };
                        m_liste.Add(ligne);
                        // Totals of the shown rate rows only; row A1 receives the base and row 16
                        // the VAT.
                        tot_base_ht += ((LigneDeclarationTva)tab_tva[rep]!).Base_ht!.Value;
                        tot_mt_tva += ((LigneDeclarationTva)tab_tva[rep]!).Mt_tva!.Value;
                    }

                }

                // vérifier que cela corespond aux montants comptables des régularisation de tva
                string st2 = "select " +
                     " V2.cred-V1.deb " +
                  "  from " +
                     "  (select case when sum(ec_montant) is null then 0 else sum(ec_montant) end as cred" +
                                  "  from ecriture_comptable" +
                                  "  where " +
                           " ec_deb_cred='C'" +
                                  " and" +
                                  "  ec_date_ecr<@dat and ec_poste=44571000  and ec_exo_cpt is null " +
                                  " ) " +
                     " as V2" +
                    " left join" +
                     "  (select case when sum(ec_montant)is null then 0 else sum(ec_montant) end as deb " +
                                  " from ecriture_comptable" +
                                  " where ec_deb_cred='D'" +
                                  " and " +
                                  " ec_date_ecr<@dat and ec_poste=44571000 " +
                        " and ec_exo_cpt is null " +
                                  " ) " +
                        " as V1  on 1=1 ";

                // Net credit balance of 44571000 before the day after m_Fin, without entries
                // carrying ec_exo_cpt; the left join on 1=1 of two one-row aggregates returns a
                // single row.
                IEnumerable<decimal> Lr4 = await DataService.QueryAsync<decimal>(st2, params_sel);
                // Rounded like the computed VAT, so the gap compares whole units.
                decimal solde = Math.Round(Lr4.First(), 0, MidpointRounding.AwayFromZero);
                bool diff = false;
                // Example: 1200 computed and 1203 booked give a gap of 3, which adds the two
                // warning rows and later makes 1203 the amount due.
                if (Math.Abs(solde - tot_mt_tva) >= limite_regul)
                {
                    diff = true;
                    ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "Différence TVA calculée - solde 44571 ... ", Mt_tva = tot_mt_tva - solde };
                    m_liste.Add(ligne);
                    ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = " Recherchez l'anomalie et corrigez ... " };
                    m_liste.Add(ligne);
                }

                // TVA déductible

                tva_dedbs = 0;
                // The deductible fields are reset because Enregistrer reads them after the load.
                tva_dedimmo = 0;
                tva_cred = 0;
                tva_66 = 0;
                decimal tva_pro = 0;

                // TVA Dédución Bien immo
                L = await DataService.QueryAsync<decimal>("select case when sum(ec_montant) is null then 0 else sum(ec_montant) end" +
                                " from ecriture_comptable" +
                                " where ec_deb_cred = 'D'" +
                                " and (ec_poste >= 44562000 and ec_poste < 44563000)" +
                                " and ec_date_ecr < @dat and ec_exo_cpt is null" +
                                " and((ec_lt <> 'J' and ec_lt <> 'X') or ec_lt is null) and ec_journal <> 'XX' ", params_sel);


                // Debits on 44562xxx up to the end date, leaving out ec_lt J or X and journal XX.
                // Journal TV is not excluded, so the credits posted by earlier declarations offset
                // their debits and the net result is what remains undeducted.
                tva_dedimmo = L.First();

                L = await DataService.QueryAsync<decimal>("select case when sum(ec_montant)is null then 0 else sum(ec_montant) end" +
                                " from ecriture_comptable" +
                                " where ec_deb_cred = 'C'" +
                                " and(ec_poste >= 44562000 and ec_poste < 44563000)" +
                                " and ec_date_ecr < @dat and ec_exo_cpt is null" +
                                " and((ec_lt <> 'J' and ec_lt <> 'X') or ec_lt is null) and ec_journal <> 'XX' ", params_sel);


                // Net balance = debits − credits.
                tva_dedimmo -= L.First();

                // For a station only 44566000 itself is summed; 44566200 is handled separately in
                // tva_662 in both cases.
                sql = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end" +
                                    " from ecriture_comptable" +
                                    " where ec_deb_cred='D'" +
                                    " and ec_poste=44566000" +
                                    " and ec_date_ecr<@dat and ec_exo_cpt is null" +
                                    " and ((ec_lt<>'J' and ec_lt<>'X') or ec_lt is null) and ec_journal<>'XX' ";

                // Outside stations the whole 44566xxx range except 44566200 is summed, since
                // 44566200 is handled in tva_662.
                if (Societe.Societe_en_cours.Soc_type_societe != "station")
                {
                    sql = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end" +
                                       " from ecriture_comptable" +
                                       " where ec_deb_cred='D'" +
                                       " and ec_poste>=44566000 and ec_poste<44567000 and ec_poste<>44566200" +
                                       " and ec_date_ecr<@dat and ec_exo_cpt is null" +
                                       " and ((ec_lt<>'J' and ec_lt<>'X') or ec_lt is null) and ec_journal<>'XX' ";
                }
                L = await DataService.QueryAsync<decimal>(sql, params_sel);


                tva_66 = L.First();


                sql = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end" +
                    " from ecriture_comptable" +
                    " where ec_deb_cred='C'" +
                    " and ec_poste=44566000" +
                    " and ec_date_ecr<@dat and ec_exo_cpt is null" +
                    " and ((ec_lt<>'J' and ec_lt<>'X') or ec_lt is null) and ec_journal<>'XX' ";

                if (Societe.Societe_en_cours.Soc_type_societe != "station")
                {
                    sql = "select case when sum(ec_montant) is null then 0 else sum(ec_montant) end" +
                                               " from ecriture_comptable" +
                                               " where ec_deb_cred='C'" +
                                               " and ec_poste>=44566000 and ec_poste<44567000 and ec_poste<>44566200" +
                                               " and ec_date_ecr<@dat and ec_exo_cpt is null" +
                                               " and ((ec_lt<>'J' and ec_lt<>'X') or ec_lt is null) and ec_journal<>'XX' ";
                }

                L = await DataService.QueryAsync<decimal>(sql, params_sel);

                // Net debit balance, rounded to whole units.
                tva_66 -= L.First();
                tva_66 = Math.Round(tva_66, 0, MidpointRounding.AwayFromZero);


                // prorata de déduction

                tva_662 = 0;
                // Prorata applies to every station and, for other companies, when the prorata
                // option is O in either case.
                if ((Societe.Societe_en_cours.Soc_type_societe == "station") || (Parametrage.m_parametrage.Param_option_prorata_tva.ToUpper() == "O"))
                {
                    L = await DataService.QueryAsync<decimal>(@"
                            SELECT                                                          case when sum(ec_montant) is null
															then 0
															else sum(ec_montant)
														 end as Valeur
															FROM                                                          ecriture_comptable 
															WHERE                                            ec_deb_cred = 'D'
																		  AND                                     ec_poste = 44566200
																		  AND                                     ec_date_ecr < @dat
																		  AND                                     ec_exo_cpt is null
																		  AND((ec_lt<> 'J' and ec_lt<> 'X') OR      ec_lt is null)
																		  AND                                     ec_journal<> 'XX'
																		  AND                                     ec_journal<> 'TV'", params_sel);


                    // Gross debits on 44566200 outside journal TV: the VAT paid on purchases
                    // before any prorata.
                    tva_pro = L.First();


                    // Despite its name this holds a VAT amount: the prorated deductible VAT, e.g.
                    // 1000 at 80 % gives 800.
                    decimal base_ht = Math.Round(tva_pro * prorata / 100, 0, MidpointRounding.AwayFromZero);
                    L = await DataService.QueryAsync<decimal>(@"SELECT                                                                 case when sum(ec_montant) is null                        then 0
                                            else sum(ec_montant)
                                         end as Valeur
                                        FROM                                                               ecriture_comptable 
                                        WHERE                                                 ec_deb_cred = 'D'
                                              AND                                          ec_poste = 44566200
                                              AND                                          ec_date_ecr < @dat
                                              AND                                          ec_exo_cpt is null
                                              AND((ec_lt <> 'J' and ec_lt <> 'X')    OR      ec_lt is null)
                                              AND                                          ec_journal <> 'XX' ", params_sel);
                    // Net debit balance of 44566200 over all journals, TV included.
                    decimal tva_662reel = L.First();
                    L = await DataService.QueryAsync<decimal>(@"SELECT  case when sum(ec_montant) is null then 0 else sum(ec_montant) end as Valeur
                                          FROM                                       ecriture_comptable 
                                          WHERE                                 ec_deb_cred = 'C'
                                                  AND                          ec_poste = 44566200
                                                  AND                          ec_date_ecr < @dat
                                                  AND                          ec_exo_cpt is null
                                                 AND((ec_lt <> 'J' and ec_lt <> 'X')    OR          ec_lt is null)
                                                 AND                          ec_journal <> 'XX'   ", params_sel);

                    tva_662reel -= L.First();
                    tva_662reel = Math.Round(tva_662reel, 0, MidpointRounding.AwayFromZero);

                    L = await DataService.QueryAsync<decimal>(@"SELECT case when sum(ec_montant) is null then 0 else sum(ec_montant) end as Valeur
                                                                      FROM ecriture_comptable 
                                                                      WHERE ec_deb_cred = 'C'
                                                                      AND  ec_poste = 44566200
                                                                      AND ec_date_ecr < @dat
                                                                      AND ec_exo_cpt is null
                                                                      AND((ec_lt <> 'J' and ec_lt <> 'X') OR ec_lt is null)
                                                                     AND ec_journal <> 'XX'
                                                                     AND ec_journal = 'TV'
                                                                     and (ec_libelle = 'TVA DEDUITE' or ec_libelle = 'SOLDE 445662/445660')", params_sel);

                    // Net credits booked on 44566200 by earlier declarations under the labels TVA
                    // DEDUITE or SOLDE 445662/445660, i.e. what has already been deducted.
                    decimal tva_662Cded = L.First();
                    L = await DataService.QueryAsync<decimal>(@"SELECT case when sum(ec_montant) is null then 0 else sum(ec_montant) end as Valeur
                                                                    From ecriture_comptable 
                                                                    Where ec_deb_cred = 'D'
                                                                    And ec_poste= 44566200
                                                                    And ec_date_ecr <@dat
                                                                    And ec_exo_cpt is null
                                                                    And((ec_lt<> 'J' and ec_lt<> 'X') Or ec_lt is null)
                                                                    And ec_journal<> 'XX'
                                                                    And ec_journal= 'TV'
                                                                    and (ec_libelle= 'TVA DEDUITE' or ec_libelle='SOLDE 445662/445660') ", params_sel);

                    tva_662Cded -= L.First();

                    // Example: gross 1000 at 80 % gives 800; with 600 already deducted the balance
                    // is 400. The deduction is 800 − 600 = 200 and the adjustment 800 − 600 − 400
                    // = −200, and posting both credits 44566200 by 400, bringing it to 0.
                    tva_regul_pro = base_ht - tva_662Cded - tva_662reel;
                    tva_662 = Math.Round(base_ht - tva_662Cded, 0, MidpointRounding.AwayFromZero);
                }
                else
                {
                    L = await DataService.QueryAsync<decimal>(@"SELECT case when sum(ec_montant) is null then 0 else sum(ec_montant) end as Valeur
                                                                            FROM ecriture_comptable 
                                                                            WHERE ec_deb_cred = 'D'
                                                                            AND ec_poste = 44566200
                                                                            AND ec_date_ecr< @dat
                                                                            AND ec_exo_cpt is null
                                                                            AND((ec_lt <> 'J' and ec_lt <> 'X') OR      ec_lt is null)
                                                                            AND ec_journal <> 'XX'   ", params_sel);


                    // Without prorata the whole net balance of 44566200 is deducted.
                    tva_662 = L.First();


                    L = await DataService.QueryAsync<decimal>(@"SELECT case when sum(ec_montant) is null  then 0  else sum(ec_montant) end as Valeur
                                                                           FROM  ecriture_comptable 
                                                                           WHERE ec_deb_cred = 'C'
                                                                             AND ec_poste = 44566200
                                                                             AND ec_date_ecr < @dat 
                                                                             AND ec_exo_cpt is null
                                                                             AND ((ec_lt <> 'J' and ec_lt <> 'X') OR ec_lt is null) 
                                                                            AND ec_journal <> 'XX' ", params_sel);

                    tva_662 -= L.First();
                    tva_662 = Math.Round(tva_662, 0, MidpointRounding.AwayFromZero);


                }
                // Line 20 adds 44566000 and 44566200. Outside stations tva_66 covers the rest of
                // the 44566 range.
                tva_dedbs = Math.Round(tva_662 + tva_66, 0, MidpointRounding.AwayFromZero);


                L = await DataService.QueryAsync<decimal>("select case when sum(ec_montant) is null then 0 else sum(ec_montant) end" +
                                    " from ecriture_comptable" +
                                    " where ec_deb_cred = 'D'" +
                                    " and (ec_poste >= 44567000 and ec_poste < 44568000)" +
                                    " and ec_date_ecr < @dat and ec_exo_cpt is null" +
                                    " and ((ec_lt <> 'J' and ec_lt <> 'X') or ec_lt is null) and ec_journal <> 'XX' ", params_sel);
                // Debits on 44567xxx: the credit carried from earlier declarations.
                tva_cred = L.First();


                L = await DataService.QueryAsync<decimal>("select case when sum(ec_montant) is null then 0 else sum(ec_montant) end" +
                                    " from ecriture_comptable" +
                                    " where ec_deb_cred = 'C'" +
                                    " and (ec_poste >= 44567000 and ec_poste < 44568000)" +
                                    " and ec_date_ecr < @dat and ec_exo_cpt is null" +
                                    " and ((ec_lt <> 'J' and ec_lt <> 'X') or ec_lt is null) and ec_journal <> 'XX' ", params_sel);

                // Net carried credit = debits − credits; Enregistrer clears it again when it is
                // used.
                tva_cred -= L.First();
                tva_dedimmo = Math.Round(tva_dedimmo, 0, MidpointRounding.AwayFromZero);

                tot_ded = 0;

                tva_dedbs = Math.Round(tva_dedbs, 0, MidpointRounding.AwayFromZero);
                tva_cred = Math.Round(tva_cred, 0, MidpointRounding.AwayFromZero);

                // TVA à reverser
                tva_rever = 0;
                // Each negative part becomes VAT to pay back and each other part adds to tot_ded:
                // dedbs −50, dedimmo 300 and cred 0 give tva_rever 50 and tot_ded 300.
                if (tva_dedbs < 0)
                {
                    tva_rever -= tva_dedbs;
                }
                else
                {
                    tot_ded += tva_dedbs;
                }
                if (tva_dedimmo < 0)
                {
                    tva_rever -= tva_dedimmo;
                }
                else
                {
                    tot_ded += tva_dedimmo;
                }
                if (tva_cred < 0)
                {
                    tva_rever -= tva_cred;
                }
                else
                {
                    tot_ded += tva_cred;
                }
                tva_rever = Math.Round(tva_rever, 0, MidpointRounding.AwayFromZero);
                // Row 15 appears only when something has to be paid back.
                if (tva_rever > 0)
                {
                    ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "15   TVA antérieurement déduite à reverser", Mt_tva = tva_rever };
                    m_liste.Add(ligne);
                }



                tot_ded = Math.Round(tot_ded, 0, MidpointRounding.AwayFromZero);


                // affichage ligne A
                lignev.Base_ht = tot_base_ht;

                // When the gap exceeded the tolerance the booked 44571000 balance becomes the
                // amount due; the amount to pay back is added in both cases, e.g. 1200 + 50 =
                // 1250.
                if (diff == true) tot_mt_tva = solde;
                tot_mt_tva = (tot_mt_tva) + tva_rever;
                // Total TVA brute à payer
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "16   Total de la TVA brute due ( lignes 08 à 5B)", Mt_tva = tot_mt_tva };
                m_liste.Add(ligne);

                // TVA DEDUCTIBLE
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = " " };
                m_liste.Add(ligne);
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "TVA DEDUCTIBLE" };
                m_liste.Add(ligne);
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "19   Biens constituants des immobilisations", Mt_tva = tva_dedimmo };
                m_liste.Add(ligne);
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "20   Autres biens et services", Mt_tva = tva_dedbs };
                m_liste.Add(ligne);
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "22   Report du crédit l.27 précédente déclaration", Mt_tva = tva_cred };
                m_liste.Add(ligne);
                // The percentage sits in the VAT column as information only; it is not part of any
                // total.
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "   % déduction", Mt_tva = prorata };
                m_liste.Add(ligne);

                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "23   Total TVA déductible (l.19 à 2C)", Mt_tva = tot_ded > 0 ? tot_ded : 0 };
                m_liste.Add(ligne);
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = " " };
                m_liste.Add(ligne);
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = " " };
                m_liste.Add(ligne);
                ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "TAXE A PAYER" };
                m_liste.Add(ligne);
                // More VAT due than deductible gives rows 28 and 32 with the difference, e.g. 1250
                // − 900 = 350; equality or less gives a credit on rows 25 and 27, zero when equal.
                if (tot_mt_tva > tot_ded)
                {
                    ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "28   TVA nette due", Mt_tva = tot_mt_tva - tot_ded };
                    m_liste.Add(ligne);
                    ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "32   Total à payer", Mt_tva = (tot_mt_tva - tot_ded) };
                    m_liste.Add(ligne);
                }
                else
                {
                    ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "25   Crédit de TVA", Mt_tva = (tot_ded - tot_mt_tva) };
                    m_liste.Add(ligne);
                    ligne = new LigneDeclarationTva { Id_tva = -1, Code_decl = "27   Crédit à reporter", Mt_tva = (tot_ded - tot_mt_tva) };
                    m_liste.Add(ligne);
                }
                // m_liste was changed in place, so the grid is asked to redraw it.
                await m_grid.Refresh();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
                try
                {

                    // Undoes the seeding inserts if they were under way; when no transaction is
                    // open the rollback error is ignored.
                    DataService.RollbackTransaction();
                }
                catch
                {

                }

            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }
        finally
        {
            // The finally block also runs after the early returns above, so the overlay is cleared
            // in those cases too.
            await ResizeGrid();

            m_isLoading = false;
            StateHasChanged();
        }

    }

    /// <summary>
    /// rajouter le compte 665 
    /// </summary>
    /// <returns>true si ok , sinon false</returns>
    private async Task<bool> Rajouter665()
    {
        try
        {
            // Adds prefix 665 to the declared accounts and records the past 665 activity as
            // already declared.
            m_cancellationToken = new CancellationTokenSource();
            m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

            // commencer une transaction
            //--------------------------
            await DataService.BeginTransactionAsync();

            // insérer dans le tabeau des compte éligible
            string sql = "if not exists (select ctva_num from compte_tva_decl where ctva_num=665) " +
                         " insert into compte_tva_decl values (665) ";

            // The if not exists guard lets a second run leave the table unchanged. This statement
            // is given no token and no transaction argument.
            await DataService.ExecuteAsync(sql, null, (SqlTransaction?)null);

            // recalcul des lignes adaptées aux décompte des tva depuis la dernière déclaration
            //----------------------------------------------------------------------------------
            sql = "select max(dt_date) as date from decl_tva";
            IEnumerable<DateTime?> vs = await DataService.QueryAsync<DateTime?>(sql, null);
            // Null when decl_tva has no rows, in which case no declaration row is adjusted.
            DateTime? derdate = vs.FirstOrDefault();
            if (derdate != null)
            {


                Dictionary<string, object> params_sql = new Dictionary<string, object>() {
                                                                                { "date",derdate },
                                                                                { "mt",derdate },
                                                                                };
                // Net credit balance of 66500000 up to and including the last declaration date;
                // null when no entry matches.
                sql = "select sum(case when ec_deb_cred='C' then ec_montant else -ec_montant end) as mt " +
                         " from ecriture_comptable where ec_poste=66500000 and ec_date_ecr<=@date ";
                IEnumerable<decimal?> vs2 = await DataService.QueryAsync<decimal?>(sql, params_sql);
                decimal? mt = vs2.FirstOrDefault();
                if (mt != null)
                {
                    if (mt != 0)
                    {
                        params_sql["mt"] = mt.Value;
                        // Account 66500000 falls under rate id 0 in the base queries, so its past
                        // balance is written as the base of the rate 0 row of the last
                        // declaration, which the next load subtracts as already declared. The base
                        // is replaced, not added to: a balance of 120 sets it to 120, while null
                        // or zero leaves it as is.
                        sql = "update decl_tva set dt_base_ht=@mt where dt_date=@date and dt_taux_tva=0";
                        await DataService.ExecuteAsync(sql, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                    }
                }

            }

            // valider la transaction
            //-----------------------
            DataService.CommitTransaction();

            // The caller disposes the page afterwards, so the declaration has to be started again.
            await MessageService.AfficherMessage("", "Compte escompte 665 rajouté dans declaration de tva. Veuillez relancer le programme de déclaration de tva");

            return true;
        }
        catch (Exception ex)
        {
            DataService.RollbackTransaction();

            await ClassErreur.AfficheErreur(DialogService, "Erreur Probleme ajout compte 665 Opération annulée", ex.ToString(), false, true);
            return false;
        }
    }

    /// <summary>
    /// enregistrer le décompte de tva en compta
    /// </summary>
    /// <returns></returns>
    private async Task<bool> Enregistrer()
    {
        try
        {
            try
            {

                // Entries record the user's site id, so saving needs a logged-in user.
                if (UtilisateurService.utilisateur == null)
                {
                    Snackbar.Add("Aucun utilisateur n'a été trouvé. Merci de vous connecter.", Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                    return false;
                }

                string msg = "Etes-vous sur de vouloir enregistrer ces écritures dans le journal TV au " + m_Fin.ToShortDateString() + " ?";
                // Saving requires confirmation; declining posts nothing.
                if (!await MessageService.PoserQuestionOuiNon("ENREGISTREMENT", msg, "Oui", "Non"))
                {
                    Snackbar.Add("Vous avez annulé l'enregistrement.", Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                    return false;
                }
                // Journal TV is the one AnnulerDecl deletes from and the one the 44566200 queries
                // include or exclude.
                string journal = "TV";

                // One dictionary serves every insert: each step only changes some keys and the
                // others keep earlier values, so the order of assignments below matters; the
                // 44551000 line, for example, keeps the label TVA COLLECTEE. ec_date_ecr is also
                // bound as the piece date.
                Dictionary<string, object?> params_sql = new Dictionary<string, object?>()
                                {
                                    { "ec_journal", journal },
                                    { "ec_date_ecr",m_Fin},
                                    { "ec_ag", null },
                                    { "ec_poste", null },
                                    { "ec_code_ana", null },
                                    { "ec_libelle",null },
                                    { "ec_ref", null },
                                    {"ec_montant",null},
                                    {"ec_deb_cred",null},
                                    {"ec_lettrage",null},
                                    {"ec_date_let",null},
                                    {"ec_util",UtilisateurService.utilisateur.util_site_id},
                                    {"ec_date_util",DateTime.Now},
                                    { "ec_exo_cpt", null}, // periode affectation
                                    { "ec_lt", null},  // ligne tableau
                                    {"ec_date_valid",null },
                                    {"ec_num_ecr",null},
                                    {"pc_intitule",null },
                                    {"ec_client",null },
                                    {"ec_id",null },
                                    {"dt_date",null },
                                    {"dt_taux_tva",null },
                                    {"dt_base_ht",null },
                                    {"dt_tva",null },
                                };

                // Timed source for the whole save.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));


                // commencer une transaction
                //--------------------------
                await DataService.BeginTransactionAsync();

                // rajouter les comptes de rappel, de dégrèvement et de crédit de TVA
                string sql = " if not exists (select pc_poste from plan_comptable where pc_poste=67170000) insert into plan_comptable values (67170000,'RAPPELS D IMPOTS',null)";
                // The adjustment and credit accounts are created in the chart when missing, inside
                // the same transaction and before any entry uses them.
                await DataService.ExecuteAsync(sql, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                sql = " if not exists (select pc_poste from plan_comptable where pc_poste=77170000) insert into plan_comptable values (77170000,'DEGREVEMENTS D IMPOTS',null)";
                await DataService.ExecuteAsync(sql, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                sql = " if not exists (select pc_poste from plan_comptable where pc_poste=44567000) insert into plan_comptable values (44567000,'CREDIT DE TVA',null)";
                await DataService.ExecuteAsync(sql, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                // Enregistrement du décompte en détail des TVA

                sql = "insert into decl_tva " +
                              " (dt_date,dt_taux_tva,dt_base_ht,dt_tva) " +
                                 " values (@dt_date,@dt_taux_tva,@dt_base_ht,@dt_tva) ";
                // One decl_tva row per declaration code, not per rate, dated m_Fin with the id of
                // the first rate of that code and the grouped rounded base and VAT. The 05 entry
                // is saved too. These rows are what later loads subtract as already declared.
                foreach (string rep in tab_tva.Keys)
                {
                    params_sql["dt_date"] = m_Fin;
                    params_sql["dt_taux_tva"] = ((LigneDeclarationTva)tab_tva[rep]!).Id_tva;
                    params_sql["dt_base_ht"] = ((LigneDeclarationTva)tab_tva[rep]!).Base_ht;
                    params_sql["dt_tva"] = ((LigneDeclarationTva)tab_tva[rep]!).Mt_tva;
                    await DataService.ExecuteAsync(sql, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                }

                // Enregistrement des écritures comptables
                string st_gene = "insert into ecriture_comptable " +
                                                  " (ec_poste,ec_date_ecr,ec_journal,ec_code_ana,ec_libelle," +
                                                  " ec_ref,ec_montant,ec_deb_cred,ec_lettrage,ec_date_let,ec_util," +
                                                  " ec_date_util,ec_exo_cpt,ec_ag,ec_lt,ec_date_valid,ec_num_ecr,ec_date_piece ) " +
                                                  " values (@ec_poste,@ec_date_ecr,@ec_journal,@ec_code_ana,@ec_libelle," +
                                                  " @ec_ref,@ec_montant,@ec_deb_cred,@ec_lettrage,@ec_date_let,@ec_util," +
                                                  " @ec_date_util,@ec_exo_cpt,@ec_ag,@ec_lt,@ec_date_valid,@ec_num_ecr,@ec_date_ecr )";

                // Calcul du numéro d'ag comptable
                //--------------------------------
                int num_ag = await EcritureComptable.Calculer_num_ecriture_Ec_ag(DataService, DialogService);

                // rajout des rajouts de tva
                params_sql["ec_ag"] = num_ag;
                // With nothing due, no collected-VAT lines are written.
                if (tot_mt_tva != 0)
                {

                    // total tva collectées
                    params_sql["ec_libelle"] = "TVA COLLECTEE";
                    // 44571000 is debited by the amount due without the part to pay back, so it
                    // clears the collected VAT: 1250 due with 50 to pay back debits 1200.
                    params_sql["ec_montant"] = tot_mt_tva - tva_rever;
                    params_sql["ec_poste"] = 44571000;
                    params_sql["ec_deb_cred"] = "D";
                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                    // rajout de la tva a reverser
                    params_sql["ec_montant"] = tot_mt_tva;
                    params_sql["ec_poste"] = 44551000;
                    params_sql["ec_deb_cred"] = "C";
                    // 44551000 is credited with the whole amount due, pay-back included.
                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                }

                // The adjustment moves 44566200 to the prorated figure: a negative value, e.g.
                // −200, credits 44566200 and debits 67170000 by 200; a positive one debits
                // 44566200 and credits 77170000.
                if (tva_regul_pro != 0)
                {
                    if (tva_regul_pro < 0)
                    {
                        params_sql["ec_libelle"] = "Régul prorata " + prorata.ToString() + " %";
                        params_sql["ec_montant"] = -tva_regul_pro;
                        params_sql["ec_poste"] = 44566200;
                        params_sql["ec_deb_cred"] = "C";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                        params_sql["ec_poste"] = 67170000;
                        params_sql["ec_deb_cred"] = "D";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                    }
                    else
                    {
                        params_sql["ec_libelle"] = "Régul prorata " + prorata.ToString() + " %";
                        params_sql["ec_montant"] = tva_regul_pro;
                        params_sql["ec_poste"] = 44566200;
                        params_sql["ec_deb_cred"] = "D";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                        params_sql["ec_poste"] = 77170000;
                        params_sql["ec_deb_cred"] = "C";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                    }

                    
                }

                // ecritures deductions
                if (tot_ded > 0)
                {

                    // rajout tva déductibles
                    params_sql["ec_libelle"] = "TVA RECUPERABLE";
                    // The whole deductible total is debited to 44551000; each account below is
                    // then cleared by the opposite of its balance.
                    params_sql["ec_montant"] = Math.Round(tot_ded, 0, MidpointRounding.AwayFromZero);
                    params_sql["ec_poste"] = 44551000;
                    params_sql["ec_deb_cred"] = "D";
                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                    // soldage compte tva 44566
                    if (tva_66 > 0)
                    {
                        // A positive balance is cleared by a credit, a negative one by a debit of
                        // its absolute value.
                        params_sql["ec_montant"] = Math.Round(tva_66, 0, MidpointRounding.AwayFromZero);
                        params_sql["ec_libelle"] = "TVA DEDUITE";
                        params_sql["ec_poste"] = 44566000;
                        params_sql["ec_deb_cred"] = "C";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                    }
                    else if (tva_66 < 0)
                    {
                        params_sql["ec_montant"] = Math.Round(-tva_66, 0, MidpointRounding.AwayFromZero);
                        params_sql["ec_libelle"] = "TVA DEDUITE";
                        params_sql["ec_poste"] = 44566000;
                        params_sql["ec_deb_cred"] = "D";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                    }



                    // soldage compte tva 44566200
                    if (tva_662 > 0)
                    {
                        params_sql["ec_montant"] = Math.Round(tva_662, 0, MidpointRounding.AwayFromZero);
                        // The label TVA DEDUITE on 44566200 in journal TV is what the prorata
                        // branch of ChargerDecl searches to find what was already deducted;
                        // another label would make the next load count this amount as not yet
                        // deducted.
                        params_sql["ec_libelle"] = "TVA DEDUITE";
                        params_sql["ec_poste"] = 44566200;
                        params_sql["ec_deb_cred"] = "C";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                    }
                    else if (tva_662 < 0)
                    {
                        params_sql["ec_montant"] = Math.Round(-tva_662, 0, MidpointRounding.AwayFromZero);
                        params_sql["ec_libelle"] = "TVA DEDUITE";
                        params_sql["ec_poste"] = 44566200;
                        params_sql["ec_deb_cred"] = "D";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                    }



                    if (tva_dedimmo > 0)
                    {
                        // soldage compte tva 44562
                        params_sql["ec_montant"] = tva_dedimmo;
                        // tva_dedimmo was rounded by ChargerDecl, so it is posted as is.
                        params_sql["ec_libelle"] = "TVA RECUPERABLE";
                        params_sql["ec_poste"] = 44562000;
                        params_sql["ec_deb_cred"] = "C";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                    }
                    else if (tva_dedimmo < 0)
                    {
                        params_sql["ec_montant"] = -tva_dedimmo;
                        params_sql["ec_libelle"] = "TVA RECUPERABLE";
                        params_sql["ec_poste"] = 44562000;
                        params_sql["ec_deb_cred"] = "D";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                    }


                }


                // si tot mt_tva>= tot_ded cela veut dire que cela donne
                if (tot_mt_tva >= tot_ded)
                {

                    // When at least as much is due as is deductible, the carried credit is used
                    // up: a positive tva_cred, e.g. 100, is credited to 44567000.
                    if (tva_cred > 0)
                    {
                        params_sql["ec_montant"] = tva_cred;
                        params_sql["ec_libelle"] = "REGUL/TVA A DECAISSER";
                        params_sql["ec_poste"] = 44567000;
                        params_sql["ec_deb_cred"] = "C";
                        await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);
                    }
                }
                else
                {
                    // --sinon cela veut dire que cela réduit le crédit 


                    params_sql["ec_montant"] = tva_cred;
                    // Otherwise the old credit is cleared and the new one booked: 1500 deductible
                    // against 1250 due with 100 carried credits 44567000 by 100, debits it by 250
                    // and credits 44551000 by 250.
                    params_sql["ec_libelle"] = "REGUL/TVA A DECAISSER";
                    params_sql["ec_poste"] = 44567000;
                    params_sql["ec_deb_cred"] = "C";
                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                    params_sql["ec_montant"] = tot_ded - tot_mt_tva;
                    params_sql["ec_libelle"] = "REGUL/TVA A DECAISSER";
                    params_sql["ec_poste"] = 44567000;
                    params_sql["ec_deb_cred"] = "D";
                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                    // rajouter
                    params_sql["ec_montant"] = tot_ded - tot_mt_tva;
                    params_sql["ec_libelle"] = "REGUL/CREDIT TVA";
                    params_sql["ec_poste"] = 44551000;
                    params_sql["ec_deb_cred"] = "C";
                    await DataService.ExecuteAsync(st_gene, m_cancellationToken.Token, params_sql, DataService.m_currentTransaction);

                }

                // valider la transaction
                //-----------------------
                DataService.CommitTransaction();

                // From here the posting is committed: export and mail failures are reported by
                // their own methods and do not undo it.
                await MessageService.AfficherMessage("", "Déclaration de TVA comptabilisée avec succès ! ...Impression du document pdf...");

                // imprimer avant la fermeture de la page
                await ExportVersPDF();

                // fermer la page avant la fin de traitement
                await JSRuntime.InvokeVoidAsync("window.close");

                return true;

            }
            catch (Exception ex)
            {
                // Any failure before the commit rolls back the new accounts, declaration rows and
                // entries together.
                DataService.RollbackTransaction();
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
                return false;
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            return false;
        }

    }

    #region Export et Envoi
    /// <summary>
    /// exporter vers excel
    /// </summary>
    /// <returns></returns>
    private async Task ExportVersExcel()
    {
        try
        {


            string titre = "";


            // An empty grid cancels the export with a warning.
            if (m_liste == null || m_liste.Count <= 0)
            {
                Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                return;
            }

            // Slashes, such as those in the short dates of the title, are replaced because they
            // cannot appear in a file name.
            titre = (m_titre + " " + Societe.Societe_en_cours.Soc_raison_sociale).Replace("/", "_") + ".xlsx";




            // Définition des colonnes à exporter et de leurs propriétés
            Dictionary<string, ColonneExcel> colonnes = new Dictionary<string, ColonneExcel>
        {
            {  "Code_decl", new ColonneExcel { Entete = "CODE DECLARATION" , Largeur = 80 } },
            {  "Base_ht", new ColonneExcel { Entete = "BASE HT" , Largeur = 20} },
            {  "Taux", new ColonneExcel { Entete = "TAUX" , Largeur = 20} },
            {  "Mt_tva", new ColonneExcel { Entete = "MT TVA" , Largeur = 20 } },

        };


            // The service builds the workbook from the four mapped LigneDeclarationTva properties
            // with the given headers and widths.
            byte[]? convertedByte = await ExcelService.ExportToExcelAsync(m_liste, titre, colonnes);
            if (convertedByte == null) return;


        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }

    }

    /// <summary>
    /// exporter vers Pdf
    /// </summary>
    /// <returns></returns>
    private async Task ExportVersPDF()
    {
        try
        {

            string nom_fichier = "";

            // An empty grid cancels the PDF with a warning, and so no mail is offered either.
            if (m_liste == null || m_liste.Count <= 0)
            {
                Snackbar.Add("Impression annulée car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                return;
            }

            nom_fichier = (m_titre + " " + Societe.Societe_en_cours.Soc_raison_sociale).Replace("/", "_") + ".pdf";


            // Appel de la méthode de génération du PDF
            byte[]? bytes_fichier_pdf = await GenerateTableau_PDFAsync(nom_fichier, m_liste);
            // A null result means the PDF step failed and already reported its error; no mail is
            // offered then.
            if (bytes_fichier_pdf == null) return;

            List<(byte[] fichier, string nom_fichier, string mimeType)>? fichiers = new()
            {
                (bytes_fichier_pdf, nom_fichier, "application/pdf"),
            };

            // envoyer un email 
            await EnvoyerMail(fichiers);
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }
    }

    /// <summary>
    /// generer un pdf a partir d'un tableau
    /// </summary>
    /// <param name="nom_fichier"></param>
    /// <param name="donnees">données du tableau</param>
    /// <returns></returns>
    public async Task<byte[]?> GenerateTableau_PDFAsync(string nom_fichier, List<LigneDeclarationTva> donnees)
    {
        try
        {
            // The PDF is written into memory and returned as bytes.
            using var flux = new MemoryStream();

            // A4 with 10-point side margins and 20-point top and bottom margins.
            iTextSharp.text.Document doc = new(iTextSharp.text.PageSize.A4, 10, 10, 20, 20);
            iTextSharp.text.pdf.PdfWriter writer = iTextSharp.text.pdf.PdfWriter.GetInstance(doc, flux);

            // Gestionnaire d'événements pour l'en-tête et le pied de page
            writer.PageEvent = new PdfEventHelper();

            doc.Open();

            // Ajout du titre de la liste dans le PDF mais c'est mieux avec le pdfevent
            iTextSharp.text.Phrase chunk = new();
            string titre = (m_titre);
            chunk.Add(new iTextSharp.text.Chunk(titre, PDFService.m_font_bold));
            chunk.Add(new iTextSharp.text.Chunk(Environment.NewLine));

            // The company line is added only when a current company is set.
            if (Societe.Societe_en_cours is Societe soc)
            {
                chunk.Add(new iTextSharp.text.Chunk(soc.Soc_Nom_Courant + " ( " + soc.Soc_raison_sociale + " ) ", PDFService.m_font_bold));

            }

            chunk.Add(new iTextSharp.text.Chunk(Environment.NewLine));

            // Ajout de l'en-tête dans le PDF

            iTextSharp.text.pdf.PdfPTable table_entete = new(3)
            {
                SpacingAfter = 10,
                TotalWidth = doc.PageSize.Width - doc.LeftMargin - doc.RightMargin,
            };
            // Relative widths 70/15/15 of a header table whose single title cell spans all three
            // columns.
            table_entete.SetWidths(new float[] { 70, 15, 15 });

            iTextSharp.text.pdf.PdfPCell cellTitre = new(chunk)
            {
                Border = iTextSharp.text.pdf.PdfPCell.NO_BORDER,
                HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER,
                Colspan = 3,
            };

            table_entete.AddCell(cellTitre);

            doc.Add(table_entete);
            // Generation date and time in the current culture.
            string titre_edité = "Edité le " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();

            // Ajout d'un paragraphe avec du texte
            iTextSharp.text.Paragraph paragraph = new(titre_edité, PDFService.m_font_normal)
            {
                Alignment = iTextSharp.text.Element.ALIGN_LEFT
            };

            // Ajout du paragraphe au document
            doc.Add(paragraph);


            // colonnes à garder
            Dictionary<string, string> colonnes_a_garder = new()
            {
                { "Code_decl", "CODE DECLARATION" },
                { "Base_ht", "BASE HT" },
                { "Taux", "TAUX" },
                { "Mt_tva", "MT TVA" },
            };
            iTextSharp.text.pdf.PdfPTable table = new(colonnes_a_garder.Count) // Nombre de colonnes
            {

                WidthPercentage = 100,
                SpacingBefore = 10,
                SpacingAfter = 10
            };
            // Relative widths matching colonnes_a_garder in order: label, base, rate, VAT.
            float[] csRelativeWidth = new float[] {
                50,  // Colonne 1 : 50% de la largeur
                20, 10,       // Colonnes 2 et 3 : 20% et 10% de la largeur
                20,       // Colonne 4 : 20% de la largeur
            };
            table.SetWidths(csRelativeWidth);

            // Ajout des en-têtes
            for (int i = 0; i < colonnes_a_garder.Count; i++)
            {

                // ElementAt keeps the header cells in the dictionary's enumeration order, the same
                // order used for the data cells below.
                KeyValuePair<string, string> kv = colonnes_a_garder.ElementAt(i);
                iTextSharp.text.pdf.PdfPCell cell = new(new iTextSharp.text.Phrase(kv.Value, PDFService.m_font_normal))
                {
                    HorizontalAlignment = iTextSharp.text.Element.ALIGN_CENTER,
                    VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                };
                table.AddCell(cell);
            }

            // Ajout des données
            foreach (LigneDeclarationTva delem in donnees)
            {

                foreach (KeyValuePair<string, string> colonne in colonnes_a_garder)
                {
                    // Reflection reads the property named by the key; the numeric columns are then
                    // formatted with the N pattern of the current culture, and a null amount, as
                    // on heading rows, gives an empty cell.
                    string valeur = typeof(LigneDeclarationTva).GetProperty(colonne.Key)?.GetValue(delem)?.ToString() ?? "";
                    // Cas particuliers
                    int align = iTextSharp.text.Element.ALIGN_LEFT;
                    switch (colonne.Key.Trim())
                    {
                        case "Code_decl":
                            align = iTextSharp.text.Element.ALIGN_LEFT;
                            break;
                        case "Base_ht":
                            align = iTextSharp.text.Element.ALIGN_RIGHT;
                            valeur = delem.Base_ht.HasValue ? delem.Base_ht.Value.ToString("N", System.Globalization.CultureInfo.CurrentCulture) : "";
                            break;
                        case "Taux":
                            align = iTextSharp.text.Element.ALIGN_CENTER;
                            valeur = delem.Taux.HasValue ? delem.Taux!.Value.ToString("N", System.Globalization.CultureInfo.CurrentCulture) : "";
                            break;
                        case "Mt_tva":
                            align = iTextSharp.text.Element.ALIGN_RIGHT;
                            valeur = delem.Mt_tva.HasValue ? delem.Mt_tva!.Value.ToString("N", System.Globalization.CultureInfo.CurrentCulture) : "";
                            break;
                        default:
                            break;
                    }

                    // Gestion des marges
                    float marge_haute_basse = 0.5f;
                    // Cells are 20 points high. Top and bottom padding is added only when the font
                    // size plus 2 exceeds that, by half the excess; with a 10-point font, 12 < 20
                    // gives no padding.
                    float hauteur_ligne = 20;

                    // Largeur de la bordure (lineWidth)
                    float hauteurTotaleCellule = PDFService.m_font_normal.Size + marge_haute_basse * 4;     // espace requis pour la bordure
                    float marge_haute = 0f;
                    if (hauteur_ligne < hauteurTotaleCellule)
                    {
                        marge_haute = (hauteurTotaleCellule - hauteur_ligne) / 2;
                    }

                    iTextSharp.text.pdf.PdfPCell cell = new(new iTextSharp.text.Phrase(valeur, PDFService.m_font_normal))
                    {
                        BorderWidth = marge_haute_basse,
                        BorderColor = iTextSharp.text.BaseColor.Black,
                        HorizontalAlignment = align,
                        VerticalAlignment = iTextSharp.text.Element.ALIGN_MIDDLE,
                        PaddingTop = marge_haute,          // Ajustez la valeur pour descendre le texte
                        PaddingBottom = marge_haute,       // Ajustez selon votre besoin
                        FixedHeight = hauteur_ligne,   // Hauteur fixe pour une cellule plus haute
                    };
                    table.AddCell(cell);
                }
            }

            doc.Add(table);

            // Closing the document completes the PDF in the stream before it is copied out.
            doc.Close();

            // Convertir en tableau de bytes
            byte[] bytes_fichier_pdf = flux.ToArray();


            // telecharger le pdf
            await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

            // Returned after the browser download so ExportVersPDF can attach the same bytes to
            // the mail.
            return bytes_fichier_pdf;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            return null;
        }

    }

    /// <summary>
    /// envoyer un mail avec la pièce jointe
    /// </summary>
    /// <param name="fichiers">fichiers à attacher</param>
    /// <param name="liste_destinataires">liste des destinataires à envoyer</param>
    /// <returns></returns>
    private async Task EnvoyerMail(List<(byte[] fichier, string nom_fichier, string mimeType)> fichiers, List<string>? liste_destinataires = null)
    {
        // si l'email n'existe pas lui demander de le rentrer

        try
        {
            // When parameters are loaded and mail sending is not requested, the method returns
            // silently; with no parameters loaded the user is still asked.
            if (ParametresService.m_Parametres != null)
            {
                if (!ParametresService.m_Parametres.m_comptabilite_demander_envoi_par_mail)
                {
                    return;
                }
            }

            // Sending always needs a yes from the user.
            if (!await UtilService.PoserQuestionBinaire("ENVOYER UN MAIL", "Souhaitez-vous envoyer le fichier exporté par mail ?", "OUI", "NON"))
            {
                return;
            }

            // récupérer les emails
            if (liste_destinataires == null || liste_destinataires.Count <= 0)
            {
                // Without given recipients a dialog collects them; a cancel or an empty list stops
                // with a notice.
                DialogParameters parameters = new()
                {
                    { "Description", "Renseigner l'adresse mail du/des destinataires:" }
                };


                IDialogReference dialog = DialogService.Show<DialogRecupMail>("Envoi de l'email", parameters);
                DialogResult result = await dialog.Result;

                if (!result.Canceled)
                {
                    // The dialog's data is expected as a List<string> of addresses.
                    liste_destinataires = (List<string>)result.Data;
                    if (liste_destinataires == null || liste_destinataires.Count <= 0)
                    {
                        // Affichage d'une notification à l'utilisateur
                        Snackbar.Add("Envoi de l'email annulé car aucun destinataire n'a été récupéré.", Severity.Info);
                        Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                        return;
                    }
                }
                else
                {
                    // Affichage d'une notification à l'utilisateur
                    Snackbar.Add("Envoi de l'email annulé par l'utilisateur.", Severity.Info);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                    return;
                }


            }

            // Envoi de l'email avec l'attachement
            try
            {
                // Envoi de l'email avec l'attachement
                string objet = "Fichier CSV des écritures comptable";
                string corps = @"
                                        <html>
                                        <body>
                                            <p>Madame, Monsieur,</p>
                                            <br />
                                            <p>Veuillez trouver en pièce(s) jointe(s) le(s) fichier(s) d'écritures comptables.</p>
                                            <p>Merci.</p>
                                        </body>
                                        </html>";


                // Envoi de l'email en arrière-plan
                await EmailService.EnvoyerEmailInBackground(liste_destinataires, objet, corps, fichiers);

            }
            catch (Exception ex)
            {

                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
            }

            // Re-render after the mail step, whatever its outcome.
            StateHasChanged();

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }

    }
    #endregion

    #region Keyboard events 

    /// <summary>
    /// Initialiser les événéments soit lors de l'affichage de la vue
    /// </summary>
    /// <returns></returns>
    private async Task InitKeyboardEvents()
    {
        // Avant d'appeler "registerKeyEvents"
        m_dotNetHelper = DotNetObjectReference.Create(this);
        // The page itself is passed so the script can call OnKeyDown; "page" is forwarded to
        // registerKeyEvents as its second argument.
        await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");

    }

    /// <summary>
    /// Désactiver les événements clavier
    /// </summary>
    /// <returns></returns>
    private async Task DisableKeyboardEvents()
    {
        try
        {
            if (m_dotNetHelper != null)
            {
                // The script is told to stop first, then the reference is released.
                await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                m_dotNetHelper.Dispose();
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }
    }

    /// <summary>
    /// Fonction JS invokable à partir la touche clavier qui a été pressée
    /// </summary>
    /// <param name="key"></param>
    [JSInvokable]
    public async void OnKeyDown(string key)
    {

        try
        {
            // Only the last key is stored.
            pressedKey = key;

        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true);
        }

    }

    /// <summary>
    /// toucher pressée
    /// </summary>
    /// <returns></returns>
    public string pressedKey { get; set; }

    /// <summary>
    /// Etat de chargement des lignes
    /// </summary>
    private bool m_isLoading
    {
        get
        {
            return m_isloading;
        }
        set
        {
            m_isloading = value;

            // Every assignment re-renders, showing or hiding the loading overlay.
            StateHasChanged();

        }
    }

    #endregion

    #endregion

    #region Affichage

    /// <summary>
    /// construction de l'affichage de la page
    /// </summary>
    /// <param name="builder"></param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Render tree built by hand: each sequence number stays constant for its position so
        // Blazor's diffing can match elements between renders.
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(titre => titre.AddContent(2, "Déclaration TVA")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", Constantes.m_padding_normal);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "id", "rowElement");

        // menu d'enregistrement
        builder.OpenComponent<MudMenu>(8);
        // The save chip calls Enregistrer directly on click; this menu has no items.
        builder.AddComponentParameter(9, "ActivationEvent", MouseEvent.LeftClick);
        builder.AddComponentParameter(10, "AnchorOrigin", Origin.BottomCenter);
        builder.AddComponentParameter(11, "TransformOrigin", Origin.TopCenter);
        builder.AddComponentParameter(12, "Dense", true);
        builder.AddComponentParameter(13, "ActivatorContent", (RenderFragment)(activateur =>
        {
            activateur.OpenComponent<MudChip<string>>(14);
            activateur.AddComponentParameter(15, "Variant", Variant.Filled);
            activateur.AddComponentParameter(16, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
            activateur.AddComponentParameter(17, "Color", Color.Primary);
            activateur.AddComponentParameter(18, "Class", "background-theme texte-color-theme");
            activateur.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Enregistrer()));
            activateur.AddComponentParameter(20, "ChildContent", (RenderFragment)(texte => texte.AddContent(21, "Enregistrer")));
            activateur.CloseComponent();
        }));
        builder.CloseComponent();

        // menu des outils
        builder.OpenComponent<MudMenu>(23);
        // Tools open on right click: PDF export, which may also offer mail, and Excel export;
        // neither posts anything.
        builder.AddComponentParameter(24, "ActivationEvent", MouseEvent.RightClick);
        builder.AddComponentParameter(25, "AnchorOrigin", Origin.BottomCenter);
        builder.AddComponentParameter(26, "TransformOrigin", Origin.TopCenter);
        builder.AddComponentParameter(27, "Dense", true);
        builder.AddComponentParameter(28, "ActivatorContent", (RenderFragment)(activateur =>
        {
            activateur.OpenComponent<MudChip<string>>(29);
            activateur.AddComponentParameter(30, "Icon", "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>");
            activateur.AddComponentParameter(31, "Color", Color.Primary);
            activateur.AddComponentParameter(32, "Class", "background-theme texte-color-theme");
            activateur.AddComponentParameter(33, "ChildContent", (RenderFragment)(texte => texte.AddContent(34, "Outils")));
            activateur.CloseComponent();
        }));
        builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<MudMenuItem>(36);
            menu.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportVersPDF()));
            menu.AddComponentParameter(38, "ChildContent", (RenderFragment)(texte => texte.AddContent(39, "Exporter vers Pdf")));
            menu.CloseComponent();

            menu.OpenComponent<MudMenuItem>(41);
            menu.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExportVersExcel()));
            menu.AddComponentParameter(43, "ChildContent", (RenderFragment)(texte => texte.AddContent(44, "Exporter vers Excel")));
            menu.CloseComponent();
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(45, "<div class=\"separator\"></div>");

        // titre
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "container-bralezo");
        builder.OpenElement(48, "p");
        builder.AddAttribute(49, "class", "fw-bold text-center");
        builder.AddContent(50, m_titre);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // grille
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "id", "gridContainer");
        builder.AddAttribute(54, "style", "display: flex; flex-direction: column;");

        // The grid is bound to m_liste with sorting, filtering, paging and grouping off, so rows
        // keep the form order built by ChargerDecl.
        builder.OpenComponent<SfGrid<LigneDeclarationTva>>(55);
        builder.AddComponentParameter(56, "ID", "grid");
        builder.AddComponentParameter(57, "DataSource", m_liste);
        builder.AddComponentParameter(58, "Height", "100%");
        builder.AddComponentParameter(59, "Width", "100%");
        builder.AddComponentParameter(60, "AllowResizing", true);
        builder.AddComponentParameter(61, "AllowSorting", false);
        builder.AddComponentParameter(62, "AllowFiltering", false);
        builder.AddComponentParameter(63, "AllowPaging", false);
        builder.AddComponentParameter(64, "AllowGrouping", false);
        builder.AddComponentParameter(65, "GridLines", GridLine.Both);
        builder.AddComponentParameter(66, "ChildContent", (RenderFragment)(grille =>
        {
            grille.OpenComponent<GridEditSettings>(67);
            grille.CloseComponent();

            grille.OpenComponent<GridKeySettings>(69);
            grille.AddComponentParameter(70, "MoveDownCell", "ArrowDown");
            grille.CloseComponent();

            grille.OpenComponent<GridEvents<LigneDeclarationTva>>(72);
            grille.CloseComponent();

            grille.OpenComponent<GridSelectionSettings>(74);
            // Single cell selection.
            grille.AddComponentParameter(75, "Mode", Syncfusion.Blazor.Grids.SelectionMode.Cell);
            grille.AddComponentParameter(76, "Type", SelectionType.Single);
            grille.CloseComponent();

            grille.OpenComponent<GridTemplates>(78);
            grille.AddComponentParameter(79, "EmptyRecordTemplate", (RenderFragment<EmptyRecordTemplateContext>)(context => vide =>
                vide.AddMarkupContent(80, "<span>Aucune données à afficher.</span>")));
            grille.CloseComponent();

            grille.OpenComponent<GridColumns>(82);
            grille.AddComponentParameter(83, "ChildContent", (RenderFragment)(colonnes =>
            {
                colonnes.OpenComponent<GridColumn>(84);
                colonnes.AddComponentParameter(85, "Field", "Code_decl");
                colonnes.AddComponentParameter(86, "HeaderText", "");
                colonnes.AddComponentParameter(87, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                colonnes.AddComponentParameter(88, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Left);
                colonnes.AddComponentParameter(89, "Width", "550");
                colonnes.AddComponentParameter(90, "MinWidth", "50");
                colonnes.CloseComponent();

                colonnes.OpenComponent<GridColumn>(92);
                colonnes.AddComponentParameter(93, "Field", "Base_ht");
                // Amounts are shown with two decimals, though the computed values are whole units.
                colonnes.AddComponentParameter(94, "Format", "N2");
                colonnes.AddComponentParameter(95, "HeaderText", "Base HT");
                colonnes.AddComponentParameter(96, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                colonnes.AddComponentParameter(97, "Type", ColumnType.Number);
                colonnes.AddComponentParameter(98, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                colonnes.AddComponentParameter(99, "Width", "150");
                colonnes.AddComponentParameter(100, "MinWidth", "50");
                colonnes.CloseComponent();

                colonnes.OpenComponent<GridColumn>(102);
                colonnes.AddComponentParameter(103, "Field", "Taux");
                colonnes.AddComponentParameter(104, "Format", "N2");
                colonnes.AddComponentParameter(105, "HeaderText", "Taux");
                colonnes.AddComponentParameter(106, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                colonnes.AddComponentParameter(107, "Type", ColumnType.Number);
                colonnes.AddComponentParameter(108, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                colonnes.AddComponentParameter(109, "Width", "120");
                colonnes.AddComponentParameter(110, "MinWidth", "50");
                colonnes.CloseComponent();

                colonnes.OpenComponent<GridColumn>(112);
                colonnes.AddComponentParameter(113, "Field", "Mt_tva");
                colonnes.AddComponentParameter(114, "Format", "N2");
                colonnes.AddComponentParameter(115, "HeaderText", "Mt TVA");
                colonnes.AddComponentParameter(116, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                colonnes.AddComponentParameter(117, "Type", ColumnType.Number);
                colonnes.AddComponentParameter(118, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                colonnes.AddComponentParameter(119, "Width", "150");
                colonnes.AddComponentParameter(120, "MinWidth", "50");
                colonnes.CloseComponent();

                // Unbound filler column that takes the remaining width.
                colonnes.OpenComponent<GridColumn>(122);
                colonnes.AddComponentParameter(123, "HeaderText", "");
                colonnes.AddComponentParameter(124, "HeaderTextAlign", Syncfusion.Blazor.Grids.TextAlign.Center);
                colonnes.AddComponentParameter(125, "Type", ColumnType.Number);
                colonnes.AddComponentParameter(126, "TextAlign", Syncfusion.Blazor.Grids.TextAlign.Right);
                colonnes.AddComponentParameter(127, "Width", "auto");
                colonnes.CloseComponent();
            }));
            grille.CloseComponent();
        }));
        // Captures the grid instance so ChargerDecl can refresh it.
        builder.AddComponentReferenceCapture(128, reference => m_grid = (SfGrid<LigneDeclarationTva>)reference);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // indicateur de chargement
        if (m_isLoading)
        {
            // Full-screen overlay drawn while m_isLoading is true.
            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "style", "position: fixed; top: 0; left: 0; width: 100%; height: 100%; background-color: rgba(0, 0, 0, 0.5); display: flex; justify-content: center; align-items: center; z-index: 1000;");
            builder.OpenComponent<MudProgressCircular>(131);
            builder.AddComponentParameter(132, "Color", Color.Secondary);
            builder.AddComponentParameter(133, "Indeterminate", true);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.AddMarkupContent(134, @"<style>
    h1 {
        color: black;
        text-align: center;
        /* font-family: Monaco; */
    }

    .pointé {
        background-color: #ffff33 !important;
        color: black !important;
    }

    .pointe_apres {
        background-color: #871ee5 !important;
        color: black !important;
    }

    .text-right {
        text-align: right;
    }

    @media (max-width: 600px) {
        .text-right {
            text-align: left !important;
        }
    }

    .MaMudDatePicker {
        min-width: 135px;
    }

    .coul_bloq {
        background-color: slategray !important;
    }

    .coul_ref {
        background-color: lightcoral !important;
    }

</style>");
    }

    #endregion

    #region Services injectés

    [Inject] private CircuitStateService CircuitStateService { get; set; } = default!;
    [Inject] private IUpdateService UpdateService { get; set; } = default!;
    /// <summary>
    /// Messages and yes/no questions used for every confirmation in the declaration flow.
    /// </summary>
    [Inject] private IMessageService MessageService { get; set; } = default!;
    [Inject] private PDFService PDFService { get; set; } = default!;
    [Inject] private ODSService ODSService { get; set; } = default!;
    [Inject] private CSVService CSVService { get; set; } = default!;
    [Inject] private ExcelService ExcelService { get; set; } = default!;
    [Inject] private IEmailService EmailService { get; set; } = default!;
    [Inject] private IFileDownloadService FileDownloadService { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private ProtectedSessionStorage ProtectedSessionStore { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;
    /// <summary>
    /// Runs the queries and holds the transaction: BeginTransactionAsync, CommitTransaction and
    /// RollbackTransaction act on it, and writes inside a transaction receive its
    /// m_currentTransaction explicitly.
    /// </summary>
    [Inject] private IDataService DataService { get; set; } = default!;
    [Inject] private IThemeService ThemeService { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private UtilisateurService UtilisateurService { get; set; } = default!;
    [Inject] private ParametresService ParametresService { get; set; } = default!;
    [Inject] private IUtilService UtilService { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ILocalStorageService LocalStorage { get; set; } = default!;
    [Inject] private HttpClient HttpClient { get; set; } = default!;
    [Inject] private CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; } = default!;
    [Inject] private SfDialogService DialogSfService { get; set; } = default!;

    #endregion
}
