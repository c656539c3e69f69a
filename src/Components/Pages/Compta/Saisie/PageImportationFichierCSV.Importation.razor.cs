using BraleZo.Siteweb.Classe;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Popups;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie;

/// <summary>
/// Importation de fichier comptabilité au format csv | xls 
/// </summary>
[Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
[Route("/importation_fichier_csv")]
public partial class PageImportationFichierCSV : ComponentBase, IDisposable
{
    /// <summary>
    /// fichier de config xml -> contient les mappages des colonnes du fichier csv dans l'ordre choisi
    /// </summary>
    const string file_conf = "import_compta_csv_conf.xml";

    #region Variables
    /// <summary>
    /// Mappage colonne libelle
    /// </summary>
    private string m_colonne_lib;

    /// <summary>
    /// Mappage auto pour affecter num client issu du qc_num (account number) dans le champ pin_affecter_num_cli
    /// </summary>
    private string m_affecter_num_cli;

    /// <summary>
    /// a saisir obligatoirement (saisi | a_creer) pour indiquer au programme de créer une fiche fournisseur en cas d'existance
    /// </summary>
    private string m_fournisseur_a_creer;

    /// <summary>
    /// mappage de colonne code 
    /// </summary>
    private string m_colonne_code;

    /// <summary>
    /// Mappage intitule taille pour raccourcir le libelle a la valeur inscrite dans le champ 
    /// </summary>
    private int? m_raccoucir_libelle_valeur;

    /// <summary>
    /// Raccourcir intitule a la valeur du champ
    /// </summary>
    private int? m_intitule_taille_valeur;

    /// <summary>
    /// Raccourcir référence a la valeur du champ
    /// </summary>
    private int? m_raccoucir_ref_valeur;

    /// <summary>
    /// Checkbox format date AAAAMMJJ
    /// </summary>
    private bool m_format_date_AAAAMMJJ = false;

    /// <summary>
    /// Checkbox untilisation du mappage transformer ecriture
    /// </summary>
    private bool m_transformer_ecritures = false;

    /// <summary>
    /// Remplacer code journal 
    /// </summary>
    private string? m_remplacer_code_journal;

    /// <summary>
    /// Remplacer par le code journal ecriture 
    /// </summary>
    private string? m_remplacer_code_journal_nouveau;

    /// <summary>
    /// Remplacer par le porte
    /// </summary>
    private string? m_remplacer_compte;

    /// <summary>
    /// Remplacer poste
    /// </summary>
    private string? m_remplacer_compte_nouveau;

    /// <summary>
    /// champ pour remplacer la référence commancant par
    /// </summary>
    private string? m_remplacer_ref;

    /// <summary>
    /// rechercher a saisir
    /// </summary>
    private string? m_remplacer_ref_nouveau;

    /// <summary>
    /// Champ pour libéllé commancant par
    /// </summary>
    private string? m_remplacer_lib;

    /// <summary>
    /// a saisir
    /// </summary>
    private string? m_remplacer_lib_nouveau;

    /// <summary>
    /// Pour flager si la selction concerne une cellule mappage 
    /// </summary>
    private bool m_flag_select_cell;

    /// <summary>
    /// Colonne auxilliaire contenu dans le fichier
    /// </summary>
    private string? m_colonne_auxi;

    /// <summary>
    /// Contenu colonne valeur_CD
    /// </summary>
    private string m_valeur_CD;

    /// <summary>
    /// Diviser par dans la colonne montant (mappage)
    /// </summary>
    private int? m_valeur_diviser_montant;

    /// <summary>
    /// Colonne contenu du num_ecriture (mappage)
    /// </summary>
    private string? m_colonne_num_ecr_fec;

    /// <summary>
    /// Colonne contenu de la date de validation (mappage)
    /// </summary>
    private string m_colonne_date_valide_fec;

    /// <summary>
    /// Champ client quadra (mappage)
    /// </summary>
    private string? m_client_quadra;

    /// <summary>
    /// Montre l'animation de chargement
    /// </summary>
    private bool m_isloading = false;

    /// <summary>
    /// Bool qui va retenir la dernière sélection de cellules ent cours
    /// </summary>
    private bool m_selection_en_cours = false;

    #endregion Variables

    #region Propriétés

    /// <summary>
    /// Liste des Ecritures a enregistrer
    /// </summary>
    private List<EcritureComptable> m_liste_ecritures { get; set; }

    /// <summary>
    /// Cancel le chargement async
    /// </summary>
    private CancellationTokenSource m_cancellationToken { get; set; }

    /// <summary>
    /// Journaux comptable
    /// </summary>
    private List<JournalComptable> m_liste_journaux_comptables { get; set; }

    /// <summary>
    /// Délice
    /// </summary>
    private bool m_delice { get; set; }

    /// <summary>
    /// Bool client true => trouvé client centralisateur
    /// </summary>
    private bool m_client { get; set; }

    /// <summary>
    /// Porblem de saisie
    /// </summary>
    private bool m_pbm { get; set; }

    /// <summary>
    /// Autorisation de charger la grid
    /// </summary>
    private bool m_charger_grid { get; set; } = false;

    /// <summary>
    /// Journal combo box sélectionné
    /// </summary>
    private JournalComptable m_comboBox_journal_selectionne{ get; set; }

    /// <summary>
    /// Journal combo box précédemment sélectionné
    /// </summary>
    private JournalComptable m_comboBox_journal_selectionne_precedent { get; set; }

    /// <summary>
    /// Valeur de la cellule en cours d'édition.
    /// </summary>
    private string m_temp_cell_value { get; set; }

    /// <summary>
    /// Variables grid écritures
    /// </summary>
    private SfGrid<EcritureComptable> m_grid_ecritures { get; set; }

    /// <summary>
    /// Etat en chargement
    /// </summary>
    private bool m_isLoading
    {
        get => m_isloading;
        set
        {
            m_isloading = value;
            // Every assignment triggers a render, so setting it in a finally also refreshes the
            // spinner after errors.
            StateHasChanged();
        }
    }

    #endregion Propriétés

    #region Initialisation des évènements de chargement et fermeture de page

    /// <summary>
    /// Init de la page
    /// </summary>
    /// <returns></returns>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // On appelle l'init de la base
            await base.OnInitializedAsync();

            // Ajout de l'event LocationChanged pour fermer la page de manière sécurisée
            NavigationManager.LocationChanged += OnLocationChanged;

            // On charge la page
            ChargerPage();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// AfterRender
    /// </summary>
    /// <param name="firstRender"></param>
    /// <returns></returns>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (firstRender)
            {
                // On resize la grid
                await ResizeGrid();
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Event de changement d'url
    /// </summary>
    /// <param name="s"></param>
    /// <param name="e"></param>
    private async void OnLocationChanged(object? s, LocationChangedEventArgs e)
    {
        try
        {
            // On ferme la page en sécurité
            FermerPage();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Libère les resources
    /// </summary>
    public async void Dispose()
    {
        try
        {
            // On ferme la page
            FermerPage();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Ferme la page proprement
    /// </summary>
    private async void FermerPage()
    {
        try
        {
            // On supprime l'exec de l'event changement d'url
            NavigationManager.LocationChanged -= OnLocationChanged;

            // Ferme le CancellationToken
            if (m_cancellationToken != null)
            {
                try
                {
                    // Cancel only when not already cancelled; a disposed source throws
                    // ObjectDisposedException, which is swallowed here.
                    if (!m_cancellationToken.IsCancellationRequested && !m_cancellationToken.Token.IsCancellationRequested)
                    {
                        m_cancellationToken.Cancel();
                    }
                }
                catch (ObjectDisposedException)
                {
                    // CancellationTokenSource est déjà disposé, donc on gère l'exception ici
                }

                // Ensuite, on dispose de l'objet (même si l'opération pourrait échouer si CancellationTokenSource est déjà disposé)
                m_cancellationToken.Dispose();
                // Nulling the field makes a second call, from Dispose after a navigation, skip the
                // block.
                m_cancellationToken = null;

            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString(), false, true, false);
        }
    }
    #endregion Initialisation des évènements de chargement et fermeture de page

    #region Méthodes de chargement et fermeture de la page

    /// <summary>
    /// Charger la page
    /// </summary>
    private async void ChargerPage()
    {
        // On active l'affichage de chargement
        m_isLoading = true;

        try
        {
            // On met en place le canccellation token
            m_cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

            // On charge les journaux
            m_liste_journaux_comptables = await JournalComptable.RecupJournalCompta(false, DataService, DialogService, m_cancellationToken.Token);

            // On charge le plan comptable
            await PlanComptable.RecupererPlanComptableStatic(false, DataService, DialogService, m_cancellationToken.Token);

            // On charge le mappage
            await RecupMappage();

            // On récupère les données du XML
            Charger_infos_config();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
        finally
        {
            // On désactive l'affichage de chargement
            m_isLoading = false;
        }
    }

    #endregion Méthodes de chargement et fermeture de la page

    #region Méthodes

    /// <summary>
    /// resize grid
    /// </summary>
    private async Task ResizeGrid()
    {
        try
        {
            await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");

            // On state has change
            StateHasChanged();
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// Change la section des tabs
    /// </summary>
    /// <param name="section"></param>
    private async void SwitchSection(string section)
    {
        try
        {
            // On change la section active
            activeSection = section;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    /// <summary>
    /// On recup le mappage
    /// </summary>
    /// <returns></returns>
    private async Task RecupMappage()
    {
        try
        {
            // Requete
            string req = @"SELECT mc_poste_local,mc_poste_serveur,mc_libelle_serveur FROM mappage_compta";

            // On lance la recherche
            m_cancellationToken = new CancellationTokenSource(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
            // This replaces the token created in ChargerPage without disposing it, so the later
            // journal and chart calls hold a cancelled or older token only if taken before this
            // point.
            m_dataTable_mappage = await DataService.QueryDataTableAsync(req, m_cancellationToken.Token);

            // On teste si on utilise le mappage
            if (m_transformer_ecritures)
            {
                // Il n'existe pas
                if (m_dataTable_mappage == null || m_dataTable_mappage.Rows.Count == 0)
                {
                    // Msg inforamtif
                    await DialogService.ShowMessageBox("MAPPAGE MANQUANT", "Vous devez d'abord effectuer le mappage des comptes !");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString(), false, true, false);
        }
    }

    #region Métiers

    /// <summary>
    /// Importer fichier csv | xls
    /// </summary>
    /// <param name="e"></param>
    private async void ImporterFichier(InputFileChangeEventArgs e)
    {
        try
        {
            //  Client
            m_client = false;

            // The journal comes from the mapped column or from the combo box; one of the two is
            // enough. Every other column below is required.
            if (string.IsNullOrEmpty(m_colonne_journal) && m_comboBox_journal_selectionne == null)
            {
                Snackbar.Add("Vous devez obligatoirement renseigner la colonne 'Journal' ou en sélectionner un dans la liste. Opération annulée.", Severity.Error);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                return;
            }

            if (string.IsNullOrEmpty(m_colonne_compte))
            {
                Snackbar.Add("Vous devez obligatoirement renseigner la colonne 'Compte/Poste'. Opération annulée.", Severity.Error);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                return;
            }
            if (string.IsNullOrEmpty(m_colonne_date))
            {
                Snackbar.Add("Vous devez obligatoirement renseigner la colonne 'Date'. Opération annulée.", Severity.Error);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                return;
            }
            if (string.IsNullOrEmpty(m_colonne_libelle))
            {
                Snackbar.Add("Vous devez obligatoirement renseigner la colonne 'Libellé'. Opération annulée.", Severity.Error);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                return;
            }
            if (string.IsNullOrEmpty(m_colonne_reference))
            {
                Snackbar.Add("Vous devez obligatoirement renseigner la colonne 'Référence'. Opération annulée.", Severity.Error);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                return;
            }

            if (string.IsNullOrEmpty(m_colonne_debit))
            {
                Snackbar.Add("Vous devez obligatoirement renseigner la colonne 'Débit'. Opération annulée.", Severity.Error);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                return;
            }

            if (string.IsNullOrEmpty(m_colonne_credit))
            {
                Snackbar.Add("Vous devez obligatoirement renseigner la colonne 'Crédit'. Opération annulée.", Severity.Error);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                return;
            }

            m_charger_grid = true;

            // On init la liste
            m_liste_ecritures = new List<EcritureComptable>();

            var file = e.File;

            using (MemoryStream stream = new MemoryStream())
            {
                // Files above 512000 bytes make OpenReadStream throw, which is reported as a read
                // error.
                await file.OpenReadStream(maxAllowedSize: 512000).CopyToAsync(stream);

                // Rewinding is needed so the readers start at the first byte after the copy.
                stream.Position = 0;

                // Récupère la table
                string m_extension = Path.GetExtension(file.Name).ToLower();
                DataTable m_dataTable_import;

                // En fonction du format
                if (m_extension == ".xls" || m_extension == ".xlsx")
                {
                    // Lecture du fichier
                    m_dataTable_import = await ExcelService.LireStreamExcel(stream);
                }
                else if (m_extension == ".csv")
                {
                    // Lecture du fichier
                    m_dataTable_import = await CSVService.LireStreamECsv(stream);
                }
                else if (m_extension == ".ods")
                {
                    // Lecture du fichier
                    m_dataTable_import = await ODSService.LireStreamOds(stream);
                }
                else
                {
                    throw new NotSupportedException("Format de fichier non supporté : " + m_extension);
                }

                // Si l'import a réussi en mémoire
                if (m_dataTable_import != null)
                {
                    // On récupère les écritures du document CSV en écritures comptables
                    List<EcritureComptable> ecritures = new List<EcritureComptable>();

                    // Requetes SQL
                    string req_select_pc = @"select * from plan_comptable where pc_poste=@pc_poste";

                    // Tableaux
                    Hashtable tabPoste = new Hashtable();

                    // Variables a manipuler
                    DataTable dt = new DataTable();
                    EcritureComptable item;
                    string key, tt = "";
                    bool flag;

                    // Compteur erreurs
                    int nbpb = 0;

                    // On init l'objet d'annulation
                    m_cancellationToken = new CancellationTokenSource();
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(120));

                    // Boucle sur les lignes du datatable qui contient les ecritures comptables
                    for (int i = 0; i < m_dataTable_import.Rows.Count; i++)
                    {
                        // On récupère la ligne
                        DataRow dataTableReader = m_dataTable_import.Rows[i];

                        // La ligne en cours -> methodes utilitaires de compta
                        item = new EcritureComptable();

                        // Ligne
                        item.Num_ligne = i + 1;

                        // ATTENTION ICI IL Y A A UNE INVERSION, en effet pour le compte le mappage permet de mapper une colonne du doc avec l'entête
                        // donc je récupère ici le numéro de colonne et je prend la valeur dans le tableau généré
                        item.Ec_journal = !string.IsNullOrWhiteSpace(m_colonne_journal) ? dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_journal.Trim())] as string : null;

                        // date
                        item.Ec_date_ecr = !string.IsNullOrWhiteSpace(m_colonne_date) ? Convert.ToDateTime(dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_date.Trim())]) : DateTime.MinValue;

                        // Libelle
                        item.Ec_libelle = !string.IsNullOrWhiteSpace(m_colonne_libelle) ? dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_libelle.Trim())] as string : null;

                        // ref
                        item.Ec_ref = !string.IsNullOrWhiteSpace(m_colonne_reference) ? dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_reference.Trim())] as string : null;

                        // Contrepartie
                        item.Ec_contrepartie = !string.IsNullOrWhiteSpace(m_colonne_contrepartie) ? dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_contrepartie.Trim())] as string : null;

                        // Intitule
                        item.Pc_intitule = !string.IsNullOrWhiteSpace(m_colonne_intitule) ? dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_intitule.Trim())] as string : null;

                        // Lettrage
                        item.Ec_lettrage = !string.IsNullOrWhiteSpace(m_colonne_lettrage) ? dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_lettrage.Trim())] as string : null;

                        // Auxilliaire
                        item.Ec_auxilliaire = !string.IsNullOrWhiteSpace(m_colonne_auxi) ? dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_auxi.Trim())] as string : null;

                        // Num ecriture FEC
                        item.Ec_num_ecr = !string.IsNullOrWhiteSpace(m_colonne_num_ecr_fec) ? Convert.ToInt32(dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_num_ecr_fec.Trim())]) : (int?) null;

                        // Date valide
                        item.Ec_date_valid = !string.IsNullOrWhiteSpace(m_colonne_date_valide_fec) ? Convert.ToDateTime(dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_date_valide_fec.Trim())]) : (DateTime?)null;

                        // l'ecriture en cours
                        var ecriture = item;

                        // Type Debit Crédit non defini en mappage
                        tt = "";
                        if (string.IsNullOrWhiteSpace(m_valeur_CD))
                        {
                            // ATTENTION17/11/2023 
                            // On teste si l'écriture comptable est bien équilibré ex on peut trouver des lignes avec juste un débit de 0 
                            ecriture.Ec_montant_debit = !string.IsNullOrWhiteSpace(m_colonne_debit) && decimal.TryParse(dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_debit.Trim())]?.ToString(), out decimal result_d) ? result_d : null;

                            // The credit column is read only when debit is missing or zero, so a
                            // line carrying both amounts keeps only its debit. Example: debit 50
                            // and credit 20 gives debit 50 and a null credit.
                            if (ecriture.Ec_montant_debit == null || ecriture.Ec_montant_debit == 0)
                            {
                                ecriture.Ec_montant_credit = !string.IsNullOrWhiteSpace(m_colonne_credit) && decimal.TryParse(dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_credit.Trim())]?.ToString(), out decimal result_c) ? result_c : null;
                            }
                        }
                        else if (m_valeur_CD == "C")
                        {
                            // When m_valeur_CD is "C" or "D", every line is of that side: the
                            // amount is read from the mapped credit or debit column and the other
                            // side stays null.
                            ecriture.Ec_montant_credit = decimal.TryParse(dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_credit.Trim())]?.ToString(), out decimal result_c) ? result_c : 0;
                        }
                        else if (m_valeur_CD == "D")
                        {
                            ecriture.Ec_montant_debit = decimal.TryParse(dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_debit.Trim())]?.ToString(), out decimal result_c) ? result_c : 0;
                        }

                        // Compte
                        string valeurcellule = !string.IsNullOrWhiteSpace(m_colonne_compte) && dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_compte)] != null ? dataTableReader[UtilService.LettreEnIndexColonne(m_colonne_compte.Trim())].ToString().Trim() : null;

                        // On repasse sur 8 char
                        if (valeurcellule.Length > 8)
                        {
                            // On supprime le surplus
                            valeurcellule = valeurcellule.Substring(0, 8);
                        }
                        else
                        {
                            // On complète jusqu'à 8 caractères
                            while (valeurcellule.Trim().Length < 8)
                            {
                                // On ajoute un 0
                                valeurcellule += "0";
                            }
                        }

                        // Enregistreur à 0
                        if (!string.IsNullOrEmpty(valeurcellule))
                        {
                            // Convert.ToInt32 throws on any non-digit character, which aborts the
                            // import for every line.
                            ecriture.Ec_poste = Convert.ToInt32(valeurcellule);

                            // Complétion des enr pour avoir 8 char
                            if (ecriture.Ec_poste.ToString().Length < 8)
                            {
                                ecriture.Ec_poste = int.Parse((ecriture.Ec_poste).ToString().PadRight(8, '0'));
                            }

                            // Ici on check si le compte est un 401 avec auxilliaire existant et commancant par F on le bouge dans sa plage des comptes Fournisseur (40/41)
                            if (valeurcellule.ToString().StartsWith("401") && !string.IsNullOrEmpty(m_colonne_auxi) && !string.IsNullOrEmpty(ecriture.Ec_auxilliaire) && ecriture.Ec_auxilliaire.StartsWith("F"))
                            {
                                // On affecte au plan comptable divers fournisseur ou au plan auxilliaire
                                if (ecriture.Ec_auxilliaire.Length == 8 && ecriture.Ec_auxilliaire.StartsWith("F01"))
                                {
                                    // Supplier auxiliaries move into the 401 range. Example:
                                    // "F0100123" has 8 characters and starts with F01, so the
                                    // remainder 00123 gives 40100123; "F123" gives 40100123
                                    // through the second branch.
                                    ecriture.Ec_poste = 40100000 + Convert.ToInt32(ecriture.Ec_auxilliaire.Replace("F01", ""));
                                }
                                else
                                {
                                    ecriture.Ec_poste = 40100000 + Convert.ToInt32(ecriture.Ec_auxilliaire.Replace("F", ""));
                                }
                            }

                            // Mappage
                            if (m_transformer_ecritures)
                            {
                                // The mapped local account replaces the server account; an account
                                // with no mapping row keeps the server account.
                                ecriture.Ec_poste = Convert.ToInt32(m_dataTable_mappage.Select("mc_poste_serveur=" + ecriture.Ec_poste).FirstOrDefault()?["mc_poste_local"] ?? ecriture.Ec_poste);
                            }
                        }

                        // Compte centralisateur client
                        if (Convert.ToInt32(ecriture.Ec_poste) == Parametrage.Poste_client_centralisateur)
                        {

                            if (string.IsNullOrEmpty(m_client_quadra?.Trim()))
                            {
                                // On bloque la grid
                                m_client = true;
                            }
                        }

                        // Écriture avec compte 411000 centralisateur client 
                        if (Convert.ToInt32(ecriture.Ec_poste) == 41100000)
                        {
                            // On regarde si ce n'est pas le plan des tiers
                            if (string.IsNullOrEmpty(m_client_quadra?.Trim()))
                            {
                                // On bloque la grid
                                m_client = true;
                            }
                        }

                        // Écriture avec compte 411100 centralisateur tiers président
                        if (Convert.ToInt32(ecriture.Ec_poste) == 41110000)
                        {
                            // On regarde si ce n'est pas le plan des tiers
                            if (string.IsNullOrEmpty(m_client_quadra?.Trim()))
                            {
                                // On bloque la grid
                                m_client = true;
                            }
                        }

                        // Contrepartie
                        if (!string.IsNullOrEmpty(m_colonne_contrepartie))
                        {
                            // Mappage
                            if (m_transformer_ecritures)
                            {
                                // On met à jour le tableau
                                tt = " map inverse compte contrepartie " + ecriture.Ec_contrepartie;
                                // Same lookup for the counterpart: with no mapping row it keeps
                                // the server account; the text before mapping is kept in tt.
                                ecriture.Ec_contrepartie = m_dataTable_mappage.Select("mc_poste_serveur=" + ecriture.Ec_contrepartie).FirstOrDefault()?["mc_poste_local"].ToString() ?? ecriture.Ec_contrepartie;
                            }

                            // Compte centralisateur client
                            if (Convert.ToInt32(ecriture.Ec_contrepartie) == Parametrage.Poste_client_centralisateur)
                            {

                                await DialogService.ShowMessageBox("Erreur", $"L'écriture '{ecriture.Ec_libelle}' ayant la référence '{ecriture.Ec_ref}' avec compte centralisateur client impossible a traiter ! Veuillez la supprimer et recommencer l'opération");

                                // On stop tout
                                return;
                            }
                        }

                        // Enregistreur non null
                        if (ecriture.Ec_poste != null)
                        {
                            // on créer la clé de la hashtable
                            key = ecriture.Ec_poste.ToString();
                            // tabPoste caches one database lookup per account, so repeated
                            // accounts cost a single query. Only the line that triggered the
                            // lookup gets tag "C"; later lines with the same missing account are
                            // not tagged.
                            if (!tabPoste.ContainsKey(key))
                            {
                                // On récupère l'intitulé associé
                                dt = await DataService.QueryDataTableAsync(req_select_pc, new { pc_poste = ecriture.Ec_poste });

                                // Poste manquant
                                if (dt == null || dt.Rows.Count == 0)
                                {
                                    ecriture.Ec_tag = "C";
                                }

                                // value
                                tabPoste.Add(key, dt != null && dt.Rows.Count > 0 && !string.IsNullOrEmpty(dt.Rows[0]["pc_intitule"].ToString()) ? dt.Rows[0]["pc_intitule"].ToString() : null);
                            }

                            // On affirme l'intitule
                            if (string.IsNullOrEmpty(ecriture.Pc_intitule))
                            {
                                // Intitulé associé
                                if (tabPoste.ContainsKey(key) && tabPoste[key] != null)
                                {
                                    ecriture.Pc_intitule = tabPoste[key].ToString();
                                }
                            }
                        }

                        // On nettoie
                        dt?.Clear();

                        // On ignore le bilan car contient des contreparties de résultat non cohérent (au niveau de la date)
                        if (!string.IsNullOrEmpty(ecriture.Ec_contrepartie))
                        {
                            // Pas null
                            key = ecriture.Ec_contrepartie;
                            // Counterpart keys share the same cache as accounts, stored with the
                            // key as value, so a counterpart seen first fills the cache for an
                            // identical account key with that text instead of the chart label.
                            if (!tabPoste.ContainsKey(key))
                            {
                                // key
                                tabPoste.Add(key, key);

                                // On récupère l'intitulé associé
                                dt = await DataService.QueryDataTableAsync(req_select_pc, m_cancellationToken.Token, new { pc_poste = ecriture.Ec_contrepartie });

                                // Poste manquant
                                if (dt == null || dt.Rows.Count == 0)
                                {
                                    ecriture.Ec_tag = "C";
                                }
                            }
                        }

                        // On teste si il y a un problème
                        m_pbm = false;
                        // Length limits: journal over 2, label over 30, reference over 10. Each
                        // failing field adds one to nbpb, so one line can count up to three
                        // errors.
                        if (!string.IsNullOrEmpty(ecriture.Ec_journal) && ecriture.Ec_journal.Length > 2)
                        {
                            m_pbm = true;
                            nbpb++;
                        }
                        if (ecriture.Ec_libelle != null && ecriture.Ec_libelle.Length > 30)
                        {
                            m_pbm = true;
                            nbpb++;
                        }
                        if (ecriture.Ec_ref != null && ecriture.Ec_ref.Length > 10)
                        {
                            m_pbm = true;
                            nbpb++;
                        }

                        if (m_pbm)
                        {
                            ecriture.Ec_pbm = "O";
                        }
                        else
                        {
                            ecriture.Ec_pbm = "";
                        }

                        // Vérif
                        await VerifierExistanceEcriture(ecriture, m_cancellationToken.Token);

                        // On ajoute
                        ecritures.Add(ecriture);
                    }

                    // With an empty file the Min call below throws on an empty sequence and the
                    // error dialog is shown.
                    m_liste_ecritures = ecritures;

                    // On récupère la date minimum
                    DateTime min = m_liste_ecritures.Select(x => x.Ec_date_ecr).Min();

                    // On verifie que l'on est pas dans une période cloturé
                    var date_verif = await VerificationComptable.VerifierDate(min, DataService, DialogService);

                    // 04/03/2025
                    flag = date_verif;

                    // On a un combo box sélectionné
                    if (m_comboBox_journal_selectionne != null)
                    {
                        // On update le journal sélectionné
                        await UpdateJournalEcritures(m_comboBox_journal_selectionne);
                    }

                    // Il y a un pb
                    if (m_client)
                    {
                        await DialogSfService.AlertAsync("Ligne avec compte centralisateur client à traiter !", "INFO");
                    }

                    // Vérif montant des lignes
                    bool verif = await Verifmontants();

                    // On a un pb de montants
                    if (!verif)
                    {
                        // An unbalanced file counts as one error in total, whatever the number of
                        // lines involved.
                        nbpb++;
                    }

                    // Affichage infos import
                    await DialogSfService.AlertAsync(m_liste_ecritures.Count + " lignes importées: " + nbpb.ToString() + " erreurs trouvées", "INFO");
                 
                    // Not awaited, so the selection clear can still be running when the method
                    // ends.
                    m_grid_ecritures.ClearSelectionAsync();
                }
            }
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de lecture du fichier", ex.ToString(), false, true, false);
        }
        finally
        {
            // m_charger_grid is always reset, including after an early return or an exception.
            m_charger_grid = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Verif des montants de chaque ligne 
    /// </summary>
    private async Task<bool> Verifmontants()
    {
        string st_err = "";

        try
        {
            decimal m_test_debit = new decimal(0);
            decimal m_test_credit = new decimal(0);

            foreach (EcritureComptable item in m_liste_ecritures)
            {
                // On teste si le montant 
                if (item.Ec_montant_credit != null && item.Ec_montant_credit != 0)
                {
                    // The names are crossed: credit amounts accumulate into m_test_debit and debit
                    // amounts into m_test_credit; the message below labels them the same crossed
                    // way, so both must change together.
                    m_test_debit += (decimal)item.Ec_montant_credit;
                }

                if (item.Ec_montant_debit != null && item.Ec_montant_debit != 0)
                {
                    // On ajoute à m_test_credit
                    m_test_credit += (decimal)item.Ec_montant_debit;
                }

                // 31/12/2023 en fonction du contenu de ec_contrepartie
                if (item.Ec_contrepartie?.Trim().Length > 0)
                {
                    // Débit
                    if (item.Ec_montant_debit != null && item.Ec_montant_debit != 0)
                    {
                        // With a counterpart account the debit is added a second time, to the side
                        // named m_test_debit, so the line balances against itself; continue skips
                        // the credit branch below for that line.
                        m_test_debit += (decimal)item.Ec_montant_debit;

                        continue;
                    }

                    // Crédit
                    if (item.Ec_montant_credit != null && item.Ec_montant_credit != 0)
                    {
                        m_test_credit += (decimal)item.Ec_montant_credit;
                    }
                }
            }

            // On teste si l'écrtiture est équilibrée
            if (m_test_debit != m_test_credit)
            {
                // Msg pour consulter l'erreur.
                await DialogSfService.AlertAsync("Ecritures non équilibrées ... Le cumul  Crédit :" + m_test_debit.ToString() + " est différent du cumul Débit : " + m_test_credit.ToString() + "  ! \nDifférence =" + (m_test_credit - m_test_debit).ToString(), "INFO");

                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", $"{st_err}\n{ex.ToString()}", false, true, false);
            // Any exception counts as unbalanced, so the caller adds one to its error count.
            return false;
        }
    }

    #endregion Métiers

    #endregion Méthodes

}
