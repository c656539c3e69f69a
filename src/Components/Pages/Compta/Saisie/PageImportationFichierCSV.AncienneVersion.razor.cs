/*
 * Reads an uploaded CSV or Excel workbook into rows of strings, turns each row into an
 * EcritureComptable using user-chosen column positions, shows the result in a Syncfusion grid, and
 * writes the entries to the database. ImporterFichier saves the upload to a temporary folder,
 * ExportExcelToList reads it, and ConvertionMontant, ConvertionDate and ConvertionDate1 convert
 * cells. Every reader and converter adds its problems to the shared m_liste_Erreur_fichier, and
 * any entry there stops the import before the grid is filled. RechercherErreurs then flags
 * problems and duplicates and lists accounts to create, and the bulk edit methods rewrite
 * m_liste_ecritures in place. EnregistrerLignes numbers the entries, calls CreerIntitulesAbsents,
 * applies the date, journal and client settings, sends everything in one bulk call and then
 * empties two work tables.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Helper;
using ClosedXML.Excel;
using ExcelDataReader;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using System.Data;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using System;
using Syncfusion.Blazor.Navigations;

namespace BraleZo.Siteweb.Components.Pages.Compta.Saisie
{
    // DEBUT => Classe de la page PageImportationFichierCSV
    [Authorize(Roles = "ADMIN,BRALEZO,GERANT,RESPONSABLE,EMPLOYE_AUX_ECRITURES")]
    [Route("/importation_fichier_csv")]
    public partial class PageImportationFichierCSV : ComponentBase, IDisposable
    {
        /// <summary>
        /// Connection string read once in OnInitializedAsync and passed to account creation and to
        /// the bulk insert; several other calls fetch their own connection string instead of using
        /// this field.
        /// </summary>
        string conn_str = "";
        /// <summary>
        /// Each m_colonne_* field names the file column for one entry field, either as a 1-based
        /// number ("5") or as Excel letters ("E"); both forms select zero-based cell index 4. An
        /// empty value means the field is not read and keeps its default.
        /// </summary>
        string m_colonne_journal = "";
        string m_colonne_date = "";
        string m_colonne_libelle = "";
        string m_colonne_reference = "";
        string m_colonne_compte = "";
        string m_colonne_debit = "";
        string m_colonne_credit = "";
        string m_colonne_contrepartie = "";
        string m_colonne_intitule = "";
        string m_colonne_lettrage = "";
        /// <summary>
        /// Unlike the other column fields, this one and the next are normalized by UpdateColonne,
        /// which rewrites a number such as "3" into the letter "C".
        /// </summary>
        string m_colonne_num_ecr_fec = "";
        string m_colonne_date_valide_fec = "";
        /// <summary>
        /// The auxiliary column is read by the import loop; m_colonne_lib and m_colonne_code are
        /// only normalized by UpdateColonne and are not read when rows are mapped.
        /// </summary>
        string m_colonne_auxi = "";
        string m_colonne_lib = "";
        string m_colonne_code = "";
        /// <summary>
        /// UpdateColonne index 4 treats this value like a column reference and converts a number
        /// into letters.
        /// </summary>
        string m_valeur_CD = "";
        Nullable<int> m_valeur_diviser_montant = null;
        /// <summary>
        /// Maximum lengths for RaccourcirLib, RaccourcirRefs and RaccourcirIntitule. While one is
        /// null, the lifted comparison "Length &gt; null" is false, so nothing is shortened.
        /// </summary>
        Nullable<int> m_raccoucir_libelle_valeur = null;
        Nullable<int> m_raccoucir_ref_valeur = null;
        Nullable<int> m_intitule_taille_valeur = null;
        bool m_format_date_AAAAMMJJ = false;
        bool m_pbm = false;
        /// <summary>
        /// When true and a client number is set, EnregistrerLignes also sets Ec_etat to 2 on every
        /// entry before the bulk write.
        /// </summary>
        bool m_bloquer_centralisateur = false;
        /// <summary>
        /// Client number given to every entry by AffecterNumCli and again by EnregistrerLignes.
        /// UpdateColonne index 5 converts a purely numeric value here into column letters, for
        /// example "12" into "L".
        /// </summary>
        string m_affecter_num_cli = "";
        /// <summary>
        /// Old and new value pairs for the bulk replacements. ChangerCodeJournal, ModifCompte,
        /// ModifRef and ModifLib need an exact match; EnregistrerLignes applies the journal pair
        /// again, ignoring case.
        /// </summary>
        string m_remplacer_code_journal = "";
        string m_remplacer_code_journal_nouveau = "";
        string m_remplacer_compte = "";
        string m_remplacer_compte_nouveau = "";
        string m_remplacer_ref = "";
        string m_remplacer_ref_nouveau = "";
        string m_remplacer_lib = "";
        string m_remplacer_lib_nouveau = "";
        /// <summary>
        /// Grid whose DataSource is set to either a journal-filtered subset or the whole of
        /// m_liste_ecritures. OnCellSaveHandler reads its CurrentViewData, and
        /// SupprimerEcritureSeletionnee reads its SelectedRecords.
        /// </summary>
        SfGrid<EcritureComptable> m_grid_ecritures =new SfGrid<EcritureComptable>();  
        /// <summary>
        /// True only while OnComboBox_Journal_ValueSelect swaps the grid data.
        /// </summary>
        bool m_charger_grid = false;

        /// <summary>
        /// Name of the last uploaded file; it is used only in error messages.
        /// </summary>
        string m_NomFichier = "";

        public ModalMessageErreur? ModalMessageErreurRef;
        public ModalMessageSucces? ModalMessageSuccesRef;
        /// <summary>
        /// Entries built from the file. Checks, bulk edits, account creation and saving all work on
        /// this list, and RechercherErreurs may replace it with a new, sorted list.
        /// </summary>
        List<EcritureComptable> m_liste_ecritures = new List<EcritureComptable>();
        /// <summary>
        /// Errors gathered during reading and conversion. ImporterFichier resets it at the start of
        /// each upload and stops when it is not empty; RechercherErreurs empties it.
        /// </summary>
        List<ErreurFichier> m_liste_Erreur_fichier = new List<ErreurFichier>();
        /// <summary>
        /// Set during initialization, account creation and saving.
        /// </summary>
        protected bool m_isLoading = false;
        [Inject]
        public ILogger<PageImportationFichierCSV>? Logger { get; set; }
        [Inject]
        IConfiguration ?_configuration { get; set; }
        [Inject]
        IWebHostEnvironment ?_hostEnvironment { get; set; }
        [Inject]
        IJSRuntime ?JS { get; set; }
        /// <summary>
        /// Selected section of the page; selecting "options" also preselects a journal.
        /// </summary>
        string activeSection = "general";

        /// <summary>
        /// Journals of the current folder with only code and title loaded. After an import, the
        /// grid first shows only entries of the first journal in this list.
        /// </summary>
        List<JournalComptable> m_liste_journaux_comptables = new List<JournalComptable>();
        JournalComptable? m_comboBox_journal_selectionne;

        // The render code (BuildRenderTree and its render methods) moved to PageImportationFichierCSV.Rendu.razor.cs.

        protected override async Task OnInitializedAsync()
        {
            // The loading flag brackets the whole setup, and ConfigLoad runs before the journals
            // are fetched.
            this.m_isLoading = true;
            this.conn_str = GestionBaseDeDonnees.ObtenirClefConnectionStringConfig();
            await ConfigLoad();
            // SessionInfo.NomDossier and its Dossier are dereferenced with "!" here, so a session
            // with no folder selected throws a NullReferenceException during initialization.
            this.m_liste_journaux_comptables =await GestionCptJournaux.GetAsync(GestionBaseDeDonnees.ObtenirClefConnectionStringConfig(),SessionInfo.NomDossier!.Dossier!,"Jc_code,Jc_intitule");
            this.m_isLoading = false;
        }

        void SwitchSection(string sectionName)
        {
            // Only the "options" value has a side effect.
            activeSection = sectionName;
            if(activeSection=="options")
            {
                // Leaves the selection null when no journal was loaded.
                this.m_comboBox_journal_selectionne = this.m_liste_journaux_comptables.FirstOrDefault();
            }
        }

        async void OnComboBox_Journal_ValueSelect(SelectEventArgs<JournalComptable> args)
        {
            // Filters the grid to one journal code while m_liste_ecritures keeps every entry. When
            // ItemData is null, the comparison selects entries whose Ec_journal is null.
            m_charger_grid = true;
            List<EcritureComptable>? ecritures = this.m_liste_ecritures.Where(p => p.Ec_journal==args.ItemData?.Jc_code).ToList();
            // Columns are refreshed before and after the DataSource swap, with short pauses so the
            // grid can redraw between steps.
            await this.m_grid_ecritures!.RefreshColumnsAsync();
            await Task.Delay(100);
            this.m_grid_ecritures!.DataSource = ecritures;
            await this.m_grid_ecritures.RefreshColumnsAsync();
            StateHasChanged();
            await Task.Delay(100);
            m_charger_grid = false;
        }


        void UpdateColonne(int p_index)
        {
            // Normalizes one column setting chosen by p_index, from 0 to 5; any other index does
            // nothing. A number becomes Excel letters ("28" becomes "AB"), anything else is
            // upper-cased ("ab" becomes "AB"), and an empty value stays empty.
            if (p_index == 0)
            {
                if (!string.IsNullOrEmpty(m_colonne_num_ecr_fec) == true)
                {
                    bool isnumeric = IsNumeric.Execute(m_colonne_num_ecr_fec);
                    if (isnumeric == true)
                    {
                        // Convert.ToInt32 is safe here only because IsNumeric.Execute accepted the
                        // value first.
                        m_colonne_num_ecr_fec = ConvertColIndexToExcelLetter(Convert.ToInt32(m_colonne_num_ecr_fec));
                    }
                    else
                    {
                        m_colonne_num_ecr_fec = m_colonne_num_ecr_fec.ToUpper();
                    }
                }
            }
            else if (p_index == 1)
            {
                if (!string.IsNullOrEmpty(m_colonne_date_valide_fec) == true)
                {
                    bool isnumeric = IsNumeric.Execute(m_colonne_date_valide_fec);
                    if (isnumeric == true)
                    {
                        m_colonne_date_valide_fec = ConvertColIndexToExcelLetter(Convert.ToInt32(m_colonne_date_valide_fec));
                    }
                    else
                    {
                        m_colonne_date_valide_fec = m_colonne_date_valide_fec.ToUpper();
                    }
                }
            }
            else if (p_index == 2)
            {
                if (!string.IsNullOrEmpty(m_colonne_lib) == true)
                {
                    bool isnumeric = IsNumeric.Execute(m_colonne_lib);
                    if (isnumeric == true)
                    {
                        m_colonne_lib = ConvertColIndexToExcelLetter(Convert.ToInt32(m_colonne_lib));
                    }
                    else
                    {
                        m_colonne_lib = m_colonne_lib.ToUpper();
                    }
                }
            }
            else if (p_index == 3)
            {
                if (!string.IsNullOrEmpty(m_colonne_code) == true)
                {
                    bool isnumeric = IsNumeric.Execute(m_colonne_code);
                    if (isnumeric == true)
                    {
                        m_colonne_code = ConvertColIndexToExcelLetter(Convert.ToInt32(m_colonne_code));
                    }
                    else
                    {
                        m_colonne_code = m_colonne_code.ToUpper();
                    }
                }
            }
            else if (p_index == 4)
            {
                if (!string.IsNullOrEmpty(m_valeur_CD) == true)
                {
                    bool isnumeric = IsNumeric.Execute(m_valeur_CD);
                    if (isnumeric == true)
                    {
                        m_valeur_CD = ConvertColIndexToExcelLetter(Convert.ToInt32(m_valeur_CD));
                    }
                    else
                    {
                        m_valeur_CD = m_valeur_CD.ToUpper();
                    }
                }
            }
            else if (p_index == 5)
            {
                if (!string.IsNullOrEmpty(m_affecter_num_cli) == true)
                {
                    bool isnumeric = IsNumeric.Execute(m_affecter_num_cli);
                    if (isnumeric == true)
                    {
                        m_affecter_num_cli = ConvertColIndexToExcelLetter(Convert.ToInt32(m_affecter_num_cli));
                    }
                    else
                    {
                        m_affecter_num_cli = m_affecter_num_cli.ToUpper();
                    }
                }
            }
        }

        private void RaccourcirLib()
        {
            // Cuts each libellé to the configured length, for example a 42-character libellé with
            // a limit of 30 keeps its first 30 characters. Null libellés are skipped, and the grid
            // is refreshed so the shortened texts appear.
            if (this.m_liste_ecritures != null)
            {
                foreach (EcritureComptable item in this.m_liste_ecritures)
                {
                    if (item.Ec_libelle != null)
                    {
                        if (item.Ec_libelle!.Length > this.m_raccoucir_libelle_valeur)
                        {
                            item.Ec_libelle = item.Ec_libelle.Substring(0, this.m_raccoucir_libelle_valeur.Value);
                        }
                    }
                }
                this.m_grid_ecritures?.Refresh();
            }
        }

        /// <summary>
        /// Same shortening as RaccourcirLib, applied to the account title Pc_intitule and limited
        /// by m_intitule_taille_valeur.
        /// </summary>
        private void RaccourcirIntitule()
        {
            if (this.m_liste_ecritures != null)
            {
                foreach (EcritureComptable item in this.m_liste_ecritures)
                {
                    if (item.Pc_intitule != null)
                    {
                        if (item.Pc_intitule.Length > this.m_intitule_taille_valeur)
                        {
                            item.Pc_intitule = item.Pc_intitule.Substring(0, this.m_intitule_taille_valeur.Value);
                        }
                    }
                }
                this.m_grid_ecritures?.Refresh();
            }
        }

        /// <summary>
        /// Shortens references to m_raccoucir_ref_valeur characters. Unlike the two methods above,
        /// it does not skip null references, and it refreshes the grid even when the list is null.
        /// </summary>
        private void RaccourcirRefs()
        {
            if (this.m_liste_ecritures != null)
            {
                foreach (EcritureComptable item in this.m_liste_ecritures)
                {
                    if (item.Ec_ref.Length > this.m_raccoucir_ref_valeur)
                    {
                        item.Ec_ref = item.Ec_ref.Substring(0, this.m_raccoucir_ref_valeur.Value);
                    }
                }
            }
            this.m_grid_ecritures?.Refresh();
        }

        /// <summary>
        /// Replaces an account number everywhere it matches exactly. Both settings are parsed with
        /// Convert.ToInt32 for each entry, so an empty or non-numeric value throws a
        /// FormatException.
        /// </summary>
        private void ModifCompte()
        {
            if (this.m_liste_ecritures != null)
            {
                foreach (EcritureComptable item in this.m_liste_ecritures)
                {
                    if (item.Ec_poste == Convert.ToInt32(this.m_remplacer_compte))
                    {
                        item.Ec_poste = Convert.ToInt32(this.m_remplacer_compte_nouveau);
                    }
                }
            }
            this.m_grid_ecritures?.Refresh();
        }

        /// <summary>
        /// Exact, case-sensitive replacement of one reference value by another on every matching
        /// entry.
        /// </summary>
        private void ModifRef()
        {
            if (this.m_liste_ecritures != null)
            {
                foreach (EcritureComptable item in this.m_liste_ecritures)
                {
                    if (item.Ec_ref == this.m_remplacer_ref)
                    {
                        item.Ec_ref = this.m_remplacer_ref_nouveau;
                    }
                }
            }
            this.m_grid_ecritures?.Refresh();
        }

        /// <summary>
        /// Exact, case-sensitive replacement of one libellé by another on every matching entry.
        /// </summary>
        private void ModifLib()
        {
            if (this.m_liste_ecritures != null)
            {
                foreach (EcritureComptable item in this.m_liste_ecritures)
                {
                    if (item.Ec_libelle == this.m_remplacer_lib)
                    {
                        item.Ec_libelle = this.m_remplacer_lib_nouveau;
                    }
                }
            }
            this.m_grid_ecritures?.Refresh();
        }

        /// <summary>
        /// Renames one journal code exactly as typed; the case-insensitive version of this rename
        /// runs later in EnregistrerLignes.
        /// </summary>
        private void ChangerCodeJournal()
        {
            if (this.m_liste_ecritures != null)
            {
                foreach (EcritureComptable item in this.m_liste_ecritures)
                {
                    if (item.Ec_journal == this.m_remplacer_code_journal)
                    {
                        item.Ec_journal = this.m_remplacer_code_journal_nouveau;
                    }
                }
            }
            this.m_grid_ecritures?.Refresh();
        }

        private async Task ConfigModif()
        {
            // Saves the current settings without changing any entry.
            await ConfigSauvegarder();
        }

        private void AffecterNumCli()
        {
            // Overwrites the client of every entry, even with an empty value.
            if (this.m_liste_ecritures != null)
            {
                foreach (EcritureComptable item in this.m_liste_ecritures)
                {
                    item.Ec_Client = this.m_affecter_num_cli;
                }
            }
            this.m_grid_ecritures?.Refresh();
        }

        void RowBound(RowDataBoundEventArgs<EcritureComptable> row)
        {
            // At most one CSS class is added per row, in priority order: tag "C" first, then
            // duplicates, then problems. A duplicate row that also has a problem is therefore
            // shown only as a duplicate. Ec_pbm must be non-null when the third test is reached.
            if (row.Data!.Ec_tag== "C")
            {
                row.Row!.AddClass(new string[] { "tag-C" });
            }
            else if (row.Data.Ec_doublons >0)
            {
                row.Row!.AddClass(new string[] { "doublons" });
            }
            else if (row.Data.Ec_pbm.Contains("pbm"))
            {
                row.Row!.AddClass(new string[] { "pbm" });
            }
        }

        public void CustomizeCell(QueryCellInfoEventArgs<EcritureComptable> args)
        {
            // Applies the same priority as RowBound to each cell, so cell and row styles agree.
            if (args.Data.Ec_tag == "C")
            {
                args.Cell!.AddClass(new string[] { "tag-C" });
            }
            else if (args.Data.Ec_doublons > 0)
            {
                args.Cell!.AddClass(new string[] { "doublons" });
            }
            else if (args.Data.Ec_pbm.Contains("pbm"))
            {
                args.Cell!.AddClass(new string[] { "pbm" });
            }
        }

        // DEBUT => Retire les espaces en début de contre-partie ou code journal

        public void OnCellEdit(CellEditArgs<EcritureComptable> args)
        {
            // Only leading spaces are removed, and only from the counterpart and journal fields. A
            // null CellValue leaves the row unchanged.
            var editedData = args.RowData; // Données éditées
            if (args.CellValue != null)
            {
                if (args.Column.Field == "Ec_contrepartie")
                {
                    editedData.Ec_contrepartie = args.CellValue.ToString()?.TrimStart();
                }

                if (args.Column.Field == "Ec_journal")
                {
                    editedData.Ec_journal = args.CellValue.ToString()?.TrimStart();
                }
            }
        }

        // FIN => Retire les espaces en début de contre-partie ou code journal
        private async Task OnCellSaveHandler(CellSaveArgs<EcritureComptable> args)
        {
            // Re-runs the checks on the rows the grid currently shows. Because a list is passed,
            // RechercherErreurs flags those rows but does not replace m_liste_ecritures with its
            // deduplicated list.
            List<EcritureComptable> ? listeEcritures = this.m_grid_ecritures.CurrentViewData;
            await RechercherErreurs(listeEcritures);
        }

        private void SupprimerEcritureSeletionnee()
        {
            // Deletes only the first selected row; when no row is selected nothing happens.
            EcritureComptable? eccr =this.m_grid_ecritures.SelectedRecords.FirstOrDefault();
            if(eccr != null)
            {
                this.m_grid_ecritures?.DeleteRecord(eccr);
            }
        }

        public async void ImporterFichier(InputFileChangeEventArgs e)
        {
            // A null event does nothing. Otherwise the upload is saved, read, mapped row by row
            // into m_liste_ecritures and shown in the grid, unless reading or conversion produced
            // errors.
            if (e != null)
            {
                // The grid is created if it is still null, so the DataSource assignments further
                // on always have a target.
                m_grid_ecritures ??= new SfGrid<EcritureComptable>();
                this.Logger!.LogInformation("PageImportationFichierCSV ###### DEBUT DE L'IMPORTATION DE FICHIER ######");
                int resultat = 0;
                if (e.File != null)
                {
                    List<List<string>>? listeLignes = new List<List<string>>();
                    this.m_NomFichier = e.File.Name;
                    // Errors from an earlier upload are dropped here so they cannot block this
                    // one.
                    this.m_liste_Erreur_fichier = new List<ErreurFichier>();
                    try
                    {
                        // The temporary folder under the web root is created the first time it is
                        // needed.
                        string repertoire=Path.Combine(_hostEnvironment!.WebRootPath, "FichiersTemporaires");
                        if(!Directory.Exists(repertoire ))
                        {
                            Directory.CreateDirectory(repertoire);
                        }
                        // Path.GetFileName keeps only the name part of the uploaded name, so the
                        // copy is always placed directly in the temporary folder.
                        string chemin_fichier=Path.Combine(Path.Combine(_hostEnvironment!.WebRootPath, "FichiersTemporaires"), Path.GetFileName(e.File.Name));
                        await Global.EnregistrerFichier(e.File, chemin_fichier);
                        this.Logger!.LogInformation("PageImportationFichierCSV ###### Enregistrement du fichier temporaire ! ######");
                        // ExportExcelToList catches its own exceptions and reports through
                        // m_liste_Erreur_fichier, so an unreadable file usually returns an empty
                        // or partial list rather than throwing.
                        listeLignes = this.ExportExcelToList(chemin_fichier);
                        this.Logger!.LogInformation("PageImportationFichierCSV ###### Export excel to list OK ######");
                        // The temporary copy is deleted right after reading, once the rows are
                        // held in memory.
                        File.Delete(chemin_fichier);
                    }
                    catch (Exception ex)
                    {
                        // Any exception while saving or reading replaces every error collected so
                        // far with a single "corrupted file" message.
                        this.m_liste_Erreur_fichier = new List<ErreurFichier>();
                        this.m_liste_Erreur_fichier.Add(new ErreurFichier { Ligne = 1, Texte = "Le fichier Excel semble corrompu." });
                        this.Logger!.LogError("PageImportationFichierCSV ###### " + ex.Message + " ######");
                    }

                    // Errors collected while reading the file stop the import here, with one modal
                    // per error and no grid update.
                    if (this.m_liste_Erreur_fichier.Count > 0)
                    {
                        foreach (ErreurFichier err in this.m_liste_Erreur_fichier)
                        {
                            List<string> message = new List<string> { "#### Le fichier " + this.m_NomFichier + " n'a pas pu être importé ####" + Environment.NewLine + " " + err.Texte };
                            this.ModalMessageErreurRef!.Show("Erreur fichier", message);
                            this.Logger!.LogCritical("PageImportationFichierCSV ###### " + string.Join(" ", message) + " ######");
                        }

                        return;
                    }
                    else
                    {
                        // The entry list is rebuilt from scratch, so entries from a previous
                        // upload are never mixed with the new ones.
                        this.m_liste_ecritures = new List<EcritureComptable>();
                        foreach (List<string> ligneData in listeLignes)
                        {
                            // Créer une nouvelle instance de l'objet EcritureComptable
                            EcritureComptable nouvelleEcriture = new EcritureComptable();

                            // Each mapped field uses the same lookup: a numeric setting is a
                            // 1-based column number and is reduced by one, while letters go
                            // through ConvertExcelColumnNameToIndex. A row with fewer cells than
                            // the mapped index throws ArgumentOutOfRangeException, and this loop
                            // does not catch it.
                            if (!string.IsNullOrEmpty(this.m_colonne_journal))
                            {
                                if (IsNumeric.Execute(this.m_colonne_journal) == true)
                                {
                                    nouvelleEcriture.Ec_journal = ligneData[Convert.ToInt32(this.m_colonne_journal) - 1];
                                }
                                else
                                {
                                    nouvelleEcriture.Ec_journal = ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_journal)];
                                }
                            }

                            // When the current culture can parse the cell, ConvertionDate is used.
                            // Otherwise ConvertionDate1 handles slash dates with short years and
                            // digit-only dates. The row number passed is the 1-based position
                            // among the rows kept after blank rows were dropped.
                            if (!string.IsNullOrEmpty(this.m_colonne_date))
                            {
                                if (IsNumeric.Execute(this.m_colonne_date) == true)
                                {
                                    // listeLignes.IndexOf compares the inner lists by reference,
                                    // so each row finds its own position even when two rows hold
                                    // identical text.
                                    if (DateTime.TryParse(ligneData[Convert.ToInt32(this.m_colonne_date) - 1], out DateTime dateValue))
                                    {
                                        nouvelleEcriture.Ec_date_ecr = this.ConvertionDate(ligneData[Convert.ToInt32(this.m_colonne_date) - 1], listeLignes.IndexOf(ligneData) + 1);
                                    }
                                    else
                                    {
                                        nouvelleEcriture.Ec_date_ecr = this.ConvertionDate1(ligneData[Convert.ToInt32(this.m_colonne_date) - 1], listeLignes.IndexOf(ligneData) + 1);
                                    }
                                }
                                else
                                {
                                    if (DateTime.TryParse(ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_date)], out DateTime dateValue))
                                    {
                                        nouvelleEcriture.Ec_date_ecr = this.ConvertionDate(ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_date)], listeLignes.IndexOf(ligneData) + 1);
                                    }
                                    else
                                    {
                                        nouvelleEcriture.Ec_date_ecr = this.ConvertionDate1(ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_date)], listeLignes.IndexOf(ligneData) + 1);
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(this.m_colonne_libelle))
                            {
                                if (IsNumeric.Execute(this.m_colonne_libelle) == true)
                                {
                                    nouvelleEcriture.Ec_libelle = ligneData[Convert.ToInt32(this.m_colonne_libelle) - 1];
                                }
                                else
                                {
                                    nouvelleEcriture.Ec_libelle = ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_libelle)];
                                }
                            }

                            if (!string.IsNullOrEmpty(this.m_colonne_reference))
                            {
                                if (IsNumeric.Execute(this.m_colonne_reference) == true)
                                {
                                    nouvelleEcriture.Ec_ref = ligneData[Convert.ToInt32(this.m_colonne_reference) - 1];
                                }
                                else
                                {
                                    nouvelleEcriture.Ec_ref = ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_reference)];
                                }
                            }

                            // The account cell must hold an integer, because Convert.ToInt32
                            // throws on text or decimals.
                            if (!string.IsNullOrEmpty(this.m_colonne_compte))
                            {
                                if (IsNumeric.Execute(this.m_colonne_compte) == true)
                                {
                                    nouvelleEcriture.Ec_poste = Convert.ToInt32(ligneData[Convert.ToInt32(this.m_colonne_compte) - 1]);
                                }
                                else
                                {
                                    nouvelleEcriture.Ec_poste = Convert.ToInt32(ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_compte)]);
                                }

                                // This test works only because Ec_journal is assigned earlier in
                                // the loop. Carry-forward entries named "REPORT-A-NOUVEAU" or
                                // "REPORT A NOUVEAU" get account 0, and account 0 is skipped by
                                // the account checks.
                                if(nouvelleEcriture.Ec_journal == "REPORT-A-NOUVEAU" || nouvelleEcriture.Ec_journal == "REPORT A NOUVEAU")
                                {
                                    nouvelleEcriture.Ec_poste = 0;
                                }
                            }

                            // An entry number of 0 means "not numbered yet"; EnregistrerLignes
                            // assigns numbers to entries that still hold 0.
                            nouvelleEcriture.Ec_num_ecr = 0;

                            // An empty cell comes back from ConvertionMontant as 0 and is then
                            // stored as null, so the unused side of an entry is null and not 0.
                            if (!string.IsNullOrEmpty(this.m_colonne_debit))
                            {
                                if (IsNumeric.Execute(this.m_colonne_debit) == true)
                                {
                                    nouvelleEcriture.Ec_montant_debit = this.ConvertionMontant(ligneData[Convert.ToInt32(this.m_colonne_debit) - 1], listeLignes.IndexOf(ligneData) + 1);
                                }
                                else
                                {
                                    nouvelleEcriture.Ec_montant_debit = this.ConvertionMontant(ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_debit)], listeLignes.IndexOf(ligneData) + 1);
                                }

                                if (nouvelleEcriture.Ec_montant_debit == 0)
                                {
                                    nouvelleEcriture.Ec_montant_debit = null;
                                }
                            }

                            // Credit follows the same rules as debit, including the change of 0 to
                            // null.
                            if (!string.IsNullOrEmpty(this.m_colonne_credit))
                            {
                                if (IsNumeric.Execute(this.m_colonne_credit) == true)
                                {
                                    nouvelleEcriture.Ec_montant_credit = this.ConvertionMontant(ligneData[Convert.ToInt32(this.m_colonne_credit) - 1], listeLignes.IndexOf(ligneData) + 1);
                                }
                                else
                                {
                                    nouvelleEcriture.Ec_montant_credit = this.ConvertionMontant(ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_credit)], listeLignes.IndexOf(ligneData) + 1);
                                }

                                if (nouvelleEcriture.Ec_montant_credit == 0)
                                {
                                    nouvelleEcriture.Ec_montant_credit = null;
                                }
                            }
                            if (!string.IsNullOrEmpty(this.m_colonne_contrepartie))
                            {
                                if (IsNumeric.Execute(this.m_colonne_contrepartie) == true)
                                {
                                    nouvelleEcriture.Ec_contrepartie = ligneData[Convert.ToInt32(this.m_colonne_contrepartie) - 1];
                                }
                                else
                                {
                                    nouvelleEcriture.Ec_contrepartie = ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_contrepartie)];
                                }
                            }

                            if (!string.IsNullOrEmpty(this.m_colonne_intitule))
                            {
                                if (IsNumeric.Execute(this.m_colonne_intitule) == true)
                                {
                                    nouvelleEcriture.Pc_intitule = ligneData[Convert.ToInt32(this.m_colonne_intitule) - 1];
                                }
                                else
                                {
                                    nouvelleEcriture.Pc_intitule = ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_intitule)];
                                }
                            }

                            if (!string.IsNullOrEmpty(this.m_colonne_lettrage))
                            {
                                if (IsNumeric.Execute(this.m_colonne_lettrage) == true)
                                {
                                    nouvelleEcriture.Ec_lettrage = ligneData[Convert.ToInt32(this.m_colonne_lettrage) - 1];
                                }
                                else
                                {
                                    nouvelleEcriture.Ec_lettrage = ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_lettrage)];
                                }
                            }

                            // The entry number column, when mapped, must hold integers; its value
                            // replaces the 0 set above.
                            if (!string.IsNullOrEmpty(this.m_colonne_num_ecr_fec))
                            {
                                if (IsNumeric.Execute(this.m_colonne_num_ecr_fec) == true)
                                {
                                    nouvelleEcriture.Ec_num_ecr = Convert.ToInt32(ligneData[Convert.ToInt32(this.m_colonne_num_ecr_fec) - 1]);
                                }
                                else
                                {
                                    nouvelleEcriture.Ec_num_ecr = Convert.ToInt32(ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_num_ecr_fec)]);
                                }
                            }

                            // The validation date uses the same two-step parsing as the entry
                            // date.
                            if (!string.IsNullOrEmpty(this.m_colonne_date_valide_fec))
                            {
                                if (IsNumeric.Execute(this.m_colonne_date_valide_fec) == true)
                                {
                                    if (DateTime.TryParse(ligneData[Convert.ToInt32(this.m_colonne_date_valide_fec) - 1], out DateTime dateValue))
                                    {
                                        nouvelleEcriture.Ec_date_valid = this.ConvertionDate(ligneData[Convert.ToInt32(this.m_colonne_date_valide_fec) - 1], listeLignes.IndexOf(ligneData) + 1);
                                    }
                                    else
                                    {
                                        nouvelleEcriture.Ec_date_valid = this.ConvertionDate1(ligneData[Convert.ToInt32(this.m_colonne_date_valide_fec) - 1], listeLignes.IndexOf(ligneData) + 1);
                                    }
                                }
                                else
                                {
                                    if (DateTime.TryParse(ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_date_valide_fec)], out DateTime dateValue))
                                    {
                                        nouvelleEcriture.Ec_date_valid = this.ConvertionDate(ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_date_valide_fec)], listeLignes.IndexOf(ligneData) + 1);
                                    }
                                    else
                                    {
                                        nouvelleEcriture.Ec_date_valid = this.ConvertionDate1(ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_date_valide_fec)], listeLignes.IndexOf(ligneData) + 1);
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(this.m_colonne_auxi))
                            {
                                if (IsNumeric.Execute(this.m_colonne_auxi) == true)
                                {
                                    nouvelleEcriture.Ec_auxilliaire = ligneData[Convert.ToInt32(this.m_colonne_auxi) - 1];
                                }
                                else
                                {
                                    nouvelleEcriture.Ec_auxilliaire = ligneData[ConvertExcelColumnNameToIndex(this.m_colonne_auxi)];
                                }
                            }

                            // Stores the same 1-based position among non-empty rows;
                            // NombreLigneModifieeParPeriode later takes its maximum.
                            nouvelleEcriture.Ec_num_ligne = listeLignes.IndexOf(ligneData) + 1;

                            m_liste_ecritures.Add(nouvelleEcriture);
                        }

                        // Amount and date conversion errors stop the import the same way.
                        if (this.m_liste_Erreur_fichier.Count > 0)
                        {
                            // Conversion errors found while mapping rows also abort the import.
                            // One modal is shown per error, and the grid keeps its previous data.
                            foreach (ErreurFichier err in this.m_liste_Erreur_fichier)
                            {
                                List<string> message = new List<string> { "#### Le fichier " + this.m_NomFichier + " n'a pas pu être importé ####" + Environment.NewLine + " " + err.Texte };
                                this.ModalMessageErreurRef!.Show("Erreur fichier", message);
                                this.Logger!.LogCritical("PageImportationFichierCSV ###### " + string.Join(" ", message) + " ######");
                            }

                            return;
                        }
                        // With journals loaded, the grid first shows only entries whose code
                        // equals the first journal's code; with no journals, it shows everything.
                        List<EcritureComptable>? ecritures = new List<EcritureComptable>();
                        if (this.m_liste_journaux_comptables.Count > 0)
                        {
                            ecritures = this.m_liste_ecritures.Where(p => p.Ec_journal == this.m_liste_journaux_comptables![0].Jc_code).ToList();         
                        }
                        else
                        {
                            ecritures = this.m_liste_ecritures;
                        }
                        await this.m_grid_ecritures!.RefreshColumnsAsync();
                        await Task.Delay(100);
                        this.m_grid_ecritures!.DataSource = ecritures;
                        await this.m_grid_ecritures.RefreshColumnsAsync();
                        StateHasChanged();
                        await Task.Delay(100);
                    }

                    // After the filtered display, the grid source is set to the full list whenever
                    // there is at least one entry. An empty result shows an "empty sheet" message
                    // instead.
                    resultat = this.m_liste_ecritures.Count;
                    if (resultat > 0)
                    {
                        this.m_grid_ecritures!.DataSource =this.m_liste_ecritures;
                        this.m_grid_ecritures.RefreshColumns(); 
                    }
                    else
                    {
                        ModalMessageErreurRef!.Show("Erreur fichier", new List<string> { "La feuille du fichier " + this.m_NomFichier + " est vide." });
                    }

                    // Settings are saved on every upload that gets past the error checks,
                    // including one with an empty sheet.
                    await ConfigSauvegarder();
                }
                this.Logger!.LogInformation("PageImportationFichierCSV ###### FIN DE L'IMPORTATION DE FICHIER ######");
            }
        }

        private List<List<string>> ExportExcelToList(string? new_path = null)
        {
            // Returns one list of cell strings per non-empty row of the first sheet, or of the
            // CSV. A null or empty path returns an empty list.
            List<List<string>> listeLignes = new List<List<string>>();
            try
            {
                if (!string.IsNullOrEmpty(new_path))
                {
                    ExcelReaderConfiguration excelReaderConfiguration = new ExcelReaderConfiguration();
                    // Code page 1252 is used when the file's encoding cannot be detected. On .NET
                    // Core, Encoding.GetEncoding(1252) works only after CodePagesEncodingProvider
                    // has been registered; if it throws, the outer catch returns an empty list.
                    excelReaderConfiguration.FallbackEncoding = Encoding.GetEncoding(1252);
                    // ExcelDataReader picks the CSV separator from these candidates: semicolon,
                    // comma, tab or pipe.
                    excelReaderConfiguration.AutodetectSeparators = new char[] { ';', ',', '\t', '|' };
                    // The extension is lower-cased, so ".CSV" also takes the CSV path. Any other
                    // extension goes to CreateReader, which detects the xls or xlsx format itself.
                    string extension = Path.GetExtension(new_path).ToLowerInvariant();

                    if (extension == ".csv")
                    {
                        this.Logger!.LogInformation("PageImportationFichierCSV ###### Get CSV extension ######");

                        // The file is opened with ReadWrite sharing so another open handle on it
                        // does not block reading.
                        using (var stream = System.IO.File.Open(new_path, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
                        {
                            using (var reader = ExcelReaderFactory.CreateCsvReader(stream, excelReaderConfiguration))
                            {
                                if (reader != null)
                                {
                                    try
                                    {
                                        this.Logger!.LogInformation("PageImportationFichierCSV ###### Création de la liste avec les lignes de la feuille ######");
                                        while (reader.Read())
                                        {
                                            // Lire la ligne courante
                                            List<string> ligDataCourante = new List<string>();
                                            int nbCol = 0;  
                                            // Cells are read left to right, an empty cell as "",
                                            // so every mapped column keeps its index in the row.
                                            while (nbCol < reader.FieldCount)
                                            {
                                                ligDataCourante.Add(reader.IsDBNull(nbCol) ? "" : reader.GetValue(nbCol).ToString()!);
                                                nbCol++;
                                            }

                                            // Rows whose cells are all empty are dropped.
                                            // Positions and the row numbers shown in messages
                                            // therefore count only non-empty rows.
                                            if (ligDataCourante.Any(s => s != null && s != ""))
                                            {
                                                listeLignes.Add(ligDataCourante);
                                            }
                                        }

                                        this.Logger!.LogInformation("PageImportationFichierCSV ###### Liste des lignes Ok ######");
                                    }
                                    catch (Exception ex)
                                    {
                                        this.Logger!.LogError("PageImportationFichierCSV ###### " + ex.Message + " ######");
                                        // A failure while reading rows keeps the rows read so far
                                        // and adds a "corrupted file" error, which makes
                                        // ImporterFichier stop.
                                        this.m_liste_Erreur_fichier.Add(new ErreurFichier { Ligne = 1, Texte = "Le fichier Excel semble corrompu." });
                                    }
                                }
                                else
                                {
                                    this.m_liste_Erreur_fichier.Add(new ErreurFichier { Ligne = 1, Texte = "La feuille Excel est vide." });
                                }

                                reader.Dispose();
                            }
                        }
                    }
                    else
                    {
                        this.Logger!.LogInformation("PageImportationFichierCSV ###### Get WORKBOOK EXCEL ######");

                        using (var stream = System.IO.File.Open(new_path, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
                        {
                            // Auto-detect format, supports:
                            //  - Binary Excel files (2.0-2003 format; *.xls)
                            //  - OpenXml Excel files (2007 format; *.xlsx, *.xlsb)
                            using (var reader = ExcelReaderFactory.CreateReader(stream, excelReaderConfiguration))
                            {
                                if (reader != null)
                                {
                                    try
                                    {
                                        // Choix de la feuille à convertir en liste
                                        string?[] ficheName = new string?[reader.ResultsCount];
                                        // A workbook with no sheets makes this index throw, and
                                        // the catch below reports it as an invalid file.
                                        ficheName[0] = reader.Name;
                                        if (reader.ResultsCount > 1)
                                        {
                                            reader.NextResult();
                                            ficheName[1] = reader.Name;
                                        }

                                        // Reset returns the reader to the first sheet, so only the
                                        // first sheet's rows are read even after moving to the
                                        // second sheet to read its name.
                                        reader.Reset();

                                        this.Logger!.LogInformation("PageImportationFichierCSV ###### Création de la liste avec les lignes de la feuille ######");
                                        while (reader.Read())
                                        {
                                            // Lire la ligne courante
                                            List<string> ligDataCourante = new List<string>();
                                            int nbCol = 0;
                                            while (nbCol < reader.FieldCount)
                                            {
                                                ligDataCourante.Add(reader.IsDBNull(nbCol) ? "" : reader.GetValue(nbCol).ToString()!);
                                                nbCol++;
                                            }

                                            if (ligDataCourante.Any(s => s != null && s != ""))
                                            {
                                                listeLignes.Add(ligDataCourante);
                                            }
                                        }

                                        this.Logger!.LogInformation("PageImportationFichierCSV ###### Liste des lignes Ok ######");
                                    }
                                    catch (Exception ex)
                                    {
                                        this.Logger!.LogError("PageImportationFichierCSV ###### " + ex.Message + " ######");
                                        this.m_liste_Erreur_fichier.Add(new ErreurFichier { Ligne = 1, Texte = "Le fichier Excel ne semble pas valide." });
                                    }
                                }
                                else
                                {
                                    this.m_liste_Erreur_fichier.Add(new ErreurFichier { Ligne = 1, Texte = "La feuille Excel s'appelle " + reader!.Name + " et elle est vide." });
                                }

                                reader.Dispose();
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // An exception at this level, for example while opening the file, is only logged.
                // No error is added, so the caller sees an empty list and shows its "empty sheet"
                // message.
                this.Logger!.LogError("PageImportationFichierCSV ###### " + ex.Message + " ######");
            }

            return listeLignes;
        }

        // DEBUT => Vérifie que les champs Date, montant débit, montant crédit soit au bon format
        private async Task RechercherErreurs(List<EcritureComptable>? p_liste = null)
        {
            // With p_liste null, the whole of m_liste_ecritures is checked and replaced by the
            // deduplicated, sorted list. With a list, only those entries are flagged.
            List<EcritureComptable> liste_ecr_temp = new List<EcritureComptable>();
            List<EcritureComptable> liste_ecr_valider = new List<EcritureComptable>();
            List<EcritureComptable> list_ecr_validees = new List<EcritureComptable>();
            if (p_liste != null)
            {
                liste_ecr_temp = p_liste;
            }
            else
            {
                liste_ecr_temp = this.m_liste_ecritures!;
            }

            // Lists built by an earlier run are cleared so each run starts from the current values.
            foreach (var item in this.m_liste_ecritures!)
            {
                // The "to create" markers are cleared on every entry, not only on the checked
                // subset, so each run rebuilds them from current values.
                item.Ec_num_a_creer = "";
                item.Pc_num_a_creer = "";
            }

            foreach (var item in liste_ecr_temp)
            {
                // Ec_pbm is rebuilt from empty, and each message is appended without a separator.
                // A negative amount assigns its message instead of appending it, so any text added
                // before it is replaced; for example, a debit of -5 with a credit of 3 ends with
                // only "pbm montant débit négatif".
                item.Ec_pbm = "";
                if (item.Ec_montant_credit != null && item.Ec_montant_credit != 0 && item.Ec_montant_debit != null && item.Ec_montant_debit != 0)
                {
                    item.Ec_pbm += ("pbm débit et crédit renseigné");
                }
                if (item.Ec_montant_debit != 0 && item.Ec_montant_debit != null)
                {
                    if (item.Ec_montant_debit < 0)
                    {
                        item.Ec_pbm = "pbm montant débit négatif";
                    }
                }
                if (item.Ec_montant_credit != 0 && item.Ec_montant_credit != null)
                {
                    if (item.Ec_montant_credit < 0)
                    {
                        item.Ec_pbm = "pbm montant crédit négatif";
                    }
                }
                if (item.Ec_poste.ToString() != null && item.Ec_poste.ToString()! == "")
                {
                    item.Ec_pbm += ("pbm compte manquant");
                }
                else
                {
                    // Account 0, used for carry-forward entries, skips every account check.
                    if (item.Ec_poste != 0)
                    {
                        // Accounts with fewer than six digits are flagged; for example 40100 has
                        // five digits.
                        if (item.Ec_poste.ToString().Length < 6)
                        {
                            item.Ec_pbm += ("pbm compte trop court");
                        }
                        else
                        {
                            // Only a prefix is compared: the length of the shortest account in the
                            // chart. With a shortest account "401", entry 40110000 is compared as
                            // "401" and is found. With an empty chart, Any returns false without
                            // calling Min, so every account counts as not found.
                            if (!this.m_liste_Comptes_Comptables.Any(c => c.Pc_compte == item.Ec_poste!.ToString().Substring(0, this.m_liste_Comptes_Comptables.Min(p => p.Pc_compte!.Length))))
                            {
                                // A missing account without a title is a problem. With a title,
                                // the account is queued for creation: Ec_num_a_creer gets
                                // ",40110000" and Pc_num_a_creer gets the title followed by a
                                // comma.
                                if (item.Pc_intitule == "")
                                {
                                    item.Ec_pbm += ("pbm compte introuvable");
                                }
                                else
                                {
                                    item.Ec_num_a_creer += "," + item.Ec_poste.ToString();
                                    item.Pc_num_a_creer += item.Pc_intitule + ",";
                                }
                            }
                        }
                    }
                }
                // Ec_doublons still holds the value from the previous run here, because the
                // duplicate pass below sets it later.
                if (item.Ec_doublons > 0)
                {
                    item.Ec_pbm += ("pbm ecr. doublon");
                }
                if (item.Ec_journal != null && item.Ec_journal.ToString() == "")
                {
                    item.Ec_pbm += "pbm code journal manquant";
                }
                // Null libellés and references become "" so the duplicate comparison and the key
                // strings below treat null and empty alike.
                if (string.IsNullOrEmpty(item.Ec_libelle))
                    item.Ec_libelle = "";
                if (string.IsNullOrEmpty(item.Ec_ref))
                    item.Ec_ref = "";
            }

            // Conversion errors from the import are dropped once the checks have run.
            if (this.m_liste_Erreur_fichier.Count > 0)
            {
                this.m_liste_Erreur_fichier = new List<ErreurFichier>();
            }

            if (this.m_liste_ecritures != null)
            {
                if (this.m_liste_ecritures.Count > 0)
                {
                    // DEBUT => Traitement doublons 
                    List<EcritureComptable> liste_ecr_temp_2 = new List<EcritureComptable>();
                    int i = 0;
                    string m_val;
                    string m_val1;
                    foreach (EcritureComptable item in liste_ecr_temp)
                    {
                        bool exisit = list_ecr_validees.Any(o => o.Ec_journal == item.Ec_journal && o.Ec_ref == item.Ec_ref && o.Ec_libelle == item.Ec_libelle && o.Ec_tag == item.Ec_tag && o.Ec_poste == item.Ec_poste && o.Ec_montant_credit == item.Ec_montant_credit && o.Ec_montant_debit == item.Ec_montant_debit && o.Ec_contrepartie == item.Ec_contrepartie && o.Ec_lettrage == item.Ec_lettrage && o.Ec_Client == item.Ec_Client && o.Ec_auxilliaire == item.Ec_auxilliaire && o.Ec_date_ecr == item.Ec_date_ecr);
                        if (exisit == false)
                        {
                            list_ecr_validees.Add(item);
                        }
                        else
                        {
                            item.Ec_doublons = 1;
                            m_val = "";
                            m_val1 = "";
                            foreach (EcritureComptable item1 in liste_ecr_temp_2)
                            {
                                // The string keys join the same twelve fields with "_" to find the
                                // earlier twin. Since the repeat cannot be the first entry, the
                                // position stored is always at least 1.
                                m_val = item.Ec_journal + "_" + item.Ec_ref + "_" + item.Ec_libelle + "_" + item.Ec_tag + "_" + item.Ec_montant_debit + "_" + item.Ec_montant_credit + "_" + item.Ec_contrepartie + "_" + item.Ec_lettrage + "_" + item.Ec_Client + "_" + item.Ec_auxilliaire + "_" + item.Ec_date_ecr + "_" + item.Ec_poste;
                                m_val1 = item1.Ec_journal + "_" + item1.Ec_ref + "_" + item1.Ec_libelle + "_" + item1.Ec_tag + "_" + item1.Ec_montant_debit + "_" + item1.Ec_montant_credit + "_" + item1.Ec_contrepartie + "_" + item1.Ec_lettrage + "_" + item1.Ec_Client + "_" + item1.Ec_auxilliaire + "_" + item1.Ec_date_ecr + "_" + item1.Ec_poste;
                                if (m_val == m_val1)
                                {
                                    item.Ec_doublons = i;
                                    list_ecr_validees.Add(item);
                                    break;
                                }
                            }
                        }

                        liste_ecr_temp_2.Add(item);
                        i = i + 1;
                    }

                    // Only a full-list run replaces m_liste_ecritures with the validated list.
                    if (p_liste == null)
                    {
                        this.m_liste_ecritures = list_ecr_validees;
                    }
                    // OrderBy is stable, so originals (0) stay in file order and repeats follow in
                    // position order; the grid is then pointed at the sorted list.
                    this.m_liste_ecritures = this.m_liste_ecritures.OrderBy(p => p.Ec_doublons).ToList();
                    this.m_grid_ecritures!.DataSource = this.m_liste_ecritures;
                    // FIN => Traitement doublons 

                    // DEBUT => Vérifie que les comptes renseignés existent dans la liste des comptes comptables
                    if (this.m_liste_Comptes_Comptables.Count > 0)
                    {
                        foreach (var item in this.m_liste_ecritures)
                        {
                            if (item.Ec_poste != 0 && !string.IsNullOrEmpty(item.Ec_poste.ToString()))
                            {
                                if (!this.m_liste_Comptes_Comptables.Any(c => c.Pc_compte == item.Ec_poste.ToString().Substring(0, this.m_liste_Comptes_Comptables.Min(p => p.Pc_compte!.Length))))
                                {
                                    if (item.Pc_intitule == "")
                                    {
                                        // An account that is missing and has no title adds the
                                        // text "Compte introuvables" to Pc_num_a_creer.
                                        item.Pc_num_a_creer += "Compte introuvables";
                                    }
                                    else
                                    {
                                        item.Ec_num_a_creer += "," + item.Ec_poste.ToString();
                                        item.Pc_num_a_creer += item.Pc_intitule + ",";
                                    }
                                }
                            }

                            // A numeric counterpart is checked by prefix against the chart. A
                            // non-numeric one is looked up in m_liste_auxiliaires by Ct_num, and
                            // when it is absent the entry's Ec_lettrage value is recorded. Every
                            // addition is skipped when Pc_num_a_creer already contains the text as
                            // a substring.
                            if (!string.IsNullOrEmpty(item.Ec_contrepartie) == true)
                            {
                                if (!string.IsNullOrEmpty(item.Ec_contrepartie.Trim()))
                                {
                                    if (IsNumeric.Execute(item.Ec_contrepartie.Trim()) == true)
                                    {
                                        if (this.m_liste_Comptes_Comptables.Count > 0)
                                        {
                                            if (!this.m_liste_Comptes_Comptables.Any(c => c.Pc_compte == item.Ec_contrepartie.ToString().Substring(0, this.m_liste_Comptes_Comptables.Min(p => p.Pc_compte!.Length))))
                                            {
                                                if (item.Pc_num_a_creer.Contains(item.Ec_contrepartie) == false)
                                                {
                                                    item.Pc_num_a_creer += item.Ec_contrepartie + ",";
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (item.Pc_num_a_creer.Contains(item.Ec_contrepartie) == false)
                                            {
                                                item.Pc_num_a_creer += item.Ec_contrepartie + ",";
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Contains("") is always true, so an empty lettrage is
                                        // never appended in the branch below.
                                        if (item.Ec_lettrage != "")
                                        {
                                            if (!this.m_liste_auxiliaires.Any(c => c.Ct_num == item.Ec_contrepartie))
                                            {
                                                if (item.Pc_num_a_creer.Contains(item.Ec_lettrage) == false)
                                                {
                                                    item.Pc_num_a_creer += item.Ec_lettrage + ",";
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (item.Pc_num_a_creer.Contains(item.Ec_lettrage) == false)
                                            {
                                                item.Pc_num_a_creer += item.Ec_lettrage + ",";
                                            }
                                        }
                                    }
                                }
                            }

                            // Client and auxiliary codes not found in their lists are also queued,
                            // each at most once per entry.
                            if (!string.IsNullOrEmpty(item.Ec_Client) == true)
                            {
                                if (!this.m_liste_clients.Any(c => c.Ct_num == item.Ec_Client))
                                {
                                    if (item.Pc_num_a_creer.Contains(item.Ec_Client) == false)
                                    {
                                        item.Pc_num_a_creer += item.Ec_Client + ",";
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(item.Ec_auxilliaire) == true)
                            {
                                if (!this.m_liste_auxiliaires.Any(c => c.Ct_num == item.Ec_auxilliaire))
                                {
                                    if (item.Pc_num_a_creer.Contains(item.Ec_auxilliaire) == false)
                                    {
                                        item.Pc_num_a_creer += item.Ec_auxilliaire + ",";
                                    }
                                }
                            }
                        }
                    }
                    // FIN => Vérifie que les comptes renseignés existent dans la liste des comptes comptables
                    await ConfigSauvegarder();
                }
            }
        }
        // FIN => Vérifie que les champs Date, montant débit, montant crédit soit au bon format

        // DEBUT => Vérifier que la valeur transmise soit une valeur monétaire 
        public Nullable<decimal> ConvertionMontant(string Valeur, int Ligne)
        {
            // Returns 0 for an empty value, which callers turn into null. For other values it
            // returns the parsed amount rounded to two decimals. If parsing fails, it returns 0
            // and adds an error naming the row. Every error is filed with Ligne = 1; the row
            // number appears only in the text.
            decimal? RetourMontant;
            string Valeur1;
            Valeur1 = Valeur;
            if (!string.IsNullOrEmpty(Valeur1) == true)
            {
                // Only ordinary spaces are removed, so "1 250,50" becomes "1250,50". A null value
                // skips this step and then fails to parse, which records an error.
                Valeur1 = Valeur1.Replace(" ", "").Trim();
            }
            if (Valeur1 == "")
            {
                RetourMontant = 0;
            }
            else
            {
                try
                {
                    decimal nombreConverti;
                    // A single comma in a value without a point is the decimal separator, so it
                    // becomes a point first.
                    if (!Valeur1.Contains('.') && Valeur1.IndexOf(',') == Valeur1.LastIndexOf(','))
                    {
                        // "1250,50" becomes "1250.50". A value with several commas, such as
                        // "1,250,000", keeps them, and the invariant culture reads them as group
                        // separators, giving 1250000.
                        Valeur1 = Valeur1.Replace(",", ".");
                    }
                    // The number is parsed with the invariant culture and NumberStyles.Any. Under
                    // that culture "." is the decimal point and "," is a group separator, so
                    // "1,250.50" reads as 1250.5 and "12.50" reads as 12.5.
                    if (decimal.TryParse(Valeur1, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out nombreConverti))
                    {
                        // Le nombre a été converti avec succès en décimal
                        RetourMontant = nombreConverti;
                        // Arrondi à deux décimales.
                        RetourMontant = Math.Round((decimal)RetourMontant, 2);
                    }
                    else
                    {
                        RetourMontant = 0;
                        this.m_liste_Erreur_fichier!.Add(new ErreurFichier { Ligne = 1, Texte = "Valeur montant (" + Valeur1 + ") impossible à convertir pour la ligne " + Ligne.ToString() });
                        this.Logger!.LogCritical("PageImportationFichierCSV ###### " + "Valeur montant (" + Valeur1 + ") impossible à convertir pour la ligne " + Ligne.ToString() + " ######");
                    }
                }
                catch (Exception ex)
                {
                    RetourMontant = 0;
                    this.m_liste_Erreur_fichier!.Add(new ErreurFichier { Ligne = 1, Texte = "Valeur montant (" + Valeur1 + ") impossible à convertir pour la ligne " + Ligne.ToString() });
                    this.Logger!.LogCritical("PageImportationFichierCSV ###### " + ex.Message + " ######");
                }
            }

            return RetourMontant;
        }
        // FIN => Vérifier que la valeur transmise soit une valeur monétaire 

        // DEBUT => Retourne la date
        public DateTime ConvertionDate(string Valeur, int Ligne)
        {
            // Parses with the current culture. On failure, it returns 1 January 2000 and adds an
            // error, so the import stops and the placeholder date is never saved. The Ligne
            // parameter is not used.
            DateTime Date2;
            try
            {
                Date2 = Convert.ToDateTime(Valeur);
            }
            catch (Exception ex)
            {
                // "01/01/2000" gives the same date whether the culture reads day or month first.
                Date2 = Convert.ToDateTime("01/01/2000").Date;
                this.m_liste_Erreur_fichier!.Add(new ErreurFichier { Ligne = 1, Texte = "Valeur date (" + Valeur + ") incorrecte" });
                this.Logger!.LogError("PageImportationFichierCSV ###### Valeur date (" + Valeur + ") incorrecte! ######");
                this.Logger!.LogCritical("PageImportationFichierCSV ###### " + ex.Message + " ######");
            }
            return Date2;
        }

        public DateTime ConvertionDate1(string Valeur, int Ligne)
        {
            DateTime Date2;
            // Slash dates are read as day/month/year. Two-digit years below 50 become 20xx and 50
            // to 99 become 19xx, so "5/3/24" is rebuilt as "5/3/2024". The rebuilt text is then
            // parsed with the current culture. This method catches no exceptions.
            if(Valeur.Contains("/"))
            {
                string[] tableau=Valeur.Split("/");

                if(tableau.Length>0)
                {
                    string jour = tableau[0];
                    string mois = tableau[1];
                    string annee = tableau[2];
                    if(Convert.ToInt32(annee)<50)
                    {
                        annee = "20" + annee;
                    }
                    else if(Convert.ToInt32(annee) < 100)
                    {
                        annee = "19" + annee;
                    }

                    Date2 = Convert.ToDateTime(jour + "/" + mois + "/" + annee).Date;
                    return Date2;
                }
            }
            // Values without "/" are sliced by position: two digits for the day, two for the
            // month, then four for the year. A 7-character value first gets a leading "0" before
            // slicing.
            if (Valeur.Length == 7)
            {
                // "1032024" becomes "01032024", which is sliced into "01/03/2024".
                Valeur = "0" + Valeur;
            }

            Date2 = Convert.ToDateTime(Valeur.Substring(0, 2) + "/" + Valeur.Substring(2, 2) + "/" + Valeur.Substring(4, 4)).Date;
            return Date2;
        }
        // FIN => Retourne la date

        // DEBUT => Retourne la somme des montants débit par période 
        public decimal SommeMontantDebitParPeriode(string date_provisoire)
        {
            // The last six characters of date_provisoire must be month then year, for example
            // "032024" for March 2024. The method sums the debits of entries dated in that month;
            // Sum skips null amounts and returns 0 when nothing matches. An empty argument returns
            // 0.
            if (!string.IsNullOrEmpty(date_provisoire))
            {
                int m_annee_provisoire = Convert.ToInt32(date_provisoire.Substring(date_provisoire.Length - 4));
                int m_mois_provisoire = Convert.ToInt32(date_provisoire.Substring(date_provisoire.Length - 6, 2));
                return this.m_liste_ecritures!.Where(p => p.Ec_date_ecr!.Year == m_annee_provisoire && p.Ec_date_ecr!.Month == m_mois_provisoire).Sum(o => o.Ec_montant_debit)!.Value;
            }
            else
            {
                return 0;
            }
        }
        // FIN => Retourne la somme des montants débit par période 

        // DEBUT => Retourne la somme des montants crédit par période 
        public decimal SommeMontantCreditParPeriode(string date_provisoire)
        {
            // Same month selection as the debit sum, applied to credit amounts.
            if (!string.IsNullOrEmpty(date_provisoire))
            {
                int m_annee_provisoire = Convert.ToInt32(date_provisoire.Substring(date_provisoire.Length - 4));
                int m_mois_provisoire = Convert.ToInt32(date_provisoire.Substring(date_provisoire.Length - 6, 2));
                return this.m_liste_ecritures!.Where(p => p.Ec_date_ecr!.Year == m_annee_provisoire && p.Ec_date_ecr!.Month == m_mois_provisoire).Sum(o => o.Ec_montant_credit)!.Value;
            }
            else
            {
                return 0;
            }
        }
        // FIN => Retourne la somme des montants crédit par période 

        // DEBUT => Retourne le nombre de lignes modifiées 
        public int NombreLigneModifieeParPeriode(string date_provisoire)
        {
            // Returns the highest 1-based row position among the month's entries, not a count of
            // them; for rows 3, 7 and 12 the result is 12.
            if (!string.IsNullOrEmpty(date_provisoire))
            {
                int m_annee_provisoire = Convert.ToInt32(date_provisoire.Substring(date_provisoire.Length - 4));
                int m_mois_provisoire = Convert.ToInt32(date_provisoire.Substring(date_provisoire.Length - 6, 2));
                return this.m_liste_ecritures!.Where(p => p.Ec_date_ecr!.Year == m_annee_provisoire && p.Ec_date_ecr!.Month == m_mois_provisoire).Max(o => o.Ec_num_ligne);
            }
            else
            {
                return 0;
            }
        }
        // FIN => Retourne le nombre de lignes modifiées 

        // DEBUT => Retourne le nombre d'écritures modifiées 
        public int NombreEcrsModifieesParPeriode(string date_provisoire)
        {
            // Counts distinct entry numbers in the month. Entries not yet numbered all share 0 and
            // count once, so numbers 0, 0 and 5 give 2.
            if (!string.IsNullOrEmpty(date_provisoire))
            {
                int m_annee_provisoire = Convert.ToInt32(date_provisoire.Substring(date_provisoire.Length - 4));
                int m_mois_provisoire = Convert.ToInt32(date_provisoire.Substring(date_provisoire.Length - 6, 2));
                return this.m_liste_ecritures!.Where(p => p.Ec_date_ecr!.Year == m_annee_provisoire && p.Ec_date_ecr!.Month == m_mois_provisoire).Select(p => p.Ec_num_ecr).Distinct().Count();
            }
            else
            {
                return 0;
            }
        }
        // FIN => Retourne le nombre d'écritures modifiées 

        // DEBUT => Convertir un numéro de colonne en lettre(s) de colonne Excel
        static string ConvertColIndexToExcelLetter(int colIndex)
        {
            // Converts a 1-based number to column letters in base 26 with no zero digit. For 28:
            // (28-1)%26 = 1 gives "B", then (28-1)/26 = 1 gives "A", so the result is "AB". Zero
            // or a negative value returns "".
            int dividend = colIndex;
            string columnLetter = string.Empty;
            int modulo;

            while (dividend > 0)
            {
                modulo = (dividend - 1) % 26;
                columnLetter = Convert.ToChar(65 + modulo).ToString() + columnLetter;
                dividend = ((dividend - modulo) / 26);
            }

            return columnLetter;
        }
        // FIN => Convertir un numéro de colonne en lettre(s) de colonne Excel

        // DEBUT => Convertir le numéro de colonne en un entier du pour le dataset
        public static int ConvertExcelColumnNameToIndex(string columnName)
        {
            // Inverse of ConvertColIndexToExcelLetter, but zero-based: "AB" is 1×26 + 2 = 28,
            // minus 1, which gives 27. Letters are case-insensitive. Any other character, as in
            // "A1", throws ArgumentException.
            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentException("Le nom de la colonne ne peut pas être nul ou vide", nameof(columnName));
            }

            int result = 0;
            int columnIndex = columnName.Length - 1;

            for (int i = 0; i < columnName.Length; i++)
            {
                char currentChar = char.ToUpper(columnName[i]);
                if (currentChar < 'A' || currentChar > 'Z')
                {
                    throw new ArgumentException("Le nom de la colonne contient des caractères non valides", nameof(columnName));
                }

                result += (currentChar - 'A' + 1) * (int)Math.Pow(26, columnIndex);
                columnIndex--;
            }

            return result-1;  
        }
        // FIN => Convertir le numéro de colonne en un entier du pour le dataset

        async Task CreerIntitulesAbsents()
        {
            // Creates chart accounts for entries whose account is missing by prefix and that carry
            // a title. An "@" in Pc_num_a_creer marks entries already handled in this run.
            // Pc_num_a_creer must be non-null here, which RechercherErreurs ensures by setting it
            // to "".
            this.m_isLoading = true;
            if (this.m_liste_ecritures != null)
            {
                if (this.m_liste_ecritures.Count > 0)
                {
                    this.Logger!.LogInformation("PageImportationFichierCSV ###### DEBUT CREATION INTITULES COMPTES SANS INTITULE ######");
                    foreach (var item in this.m_liste_ecritures)
                    {
                        if (!string.IsNullOrEmpty(item.Ec_poste.ToString()) && item.Ec_poste != 0)
                        {
                            if (!this.m_liste_Comptes_Comptables.Any(c => c.Pc_compte == item.Ec_poste.ToString().Substring(0, this.m_liste_Comptes_Comptables.Min(p => p.Pc_compte!.Length))) && !string.IsNullOrEmpty(item.Pc_intitule) && item.Pc_intitule != "")
                            {
                                if (!item.Pc_num_a_creer!.Contains("@"))
                                {
                                    // Recherche de la catégorie
                                    PlanComptable? pc = null;
                                    // The account type comes from the leading digit: 6 or 7 gives
                                    // 4, 4 gives 5, 2 gives 6, 1 gives 3 (the "16", "13" and "14"
                                    // tests all start with 1), and any other digit gives 0.
                                    if (Strings.Left(item.Ec_poste.ToString(), 1) == "6" || Strings.Left(item.Ec_poste.ToString(), 1) == "7")
                                    {
                                        pc = new PlanComptable { Pc_numero = 0, Pc_P_Num_cent = 0, Pc_P_Num_cg = 0, Pc_P_Num_cl = 0, Pc_P_Num_cp = 0, Pc_Report = 0, Pc_abrege = "", Pc_compte = item.Ec_poste.ToString()!, Pc_intitule = item.Pc_intitule!, Pc_intitule_base = item.Pc_intitule!, Pc_num_centralisation = 0, Pc_tj_bloque = 0, Pc_tj_Montant_en = 0, Pc_tj_Montant_ht = 0, Pc_tj_Montant_tva = 0, Pc_tj_Num_TVA = 0, Pc_tva_codeliasse = "", Pc_type = 4, Pc_utilisateur = SessionInfo.Nom };
                                    }
                                    else if (Strings.Left(item.Ec_poste.ToString(), 1) == "4")
                                    {
                                        pc = new PlanComptable { Pc_numero = 0, Pc_P_Num_cent = 0, Pc_P_Num_cg = 0, Pc_P_Num_cl = 0, Pc_P_Num_cp = 0, Pc_Report = 0, Pc_abrege = "", Pc_compte = item.Ec_poste.ToString(), Pc_intitule = item.Pc_intitule, Pc_intitule_base = item.Pc_intitule, Pc_num_centralisation = 0, Pc_tj_bloque = 0, Pc_tj_Montant_en = 0, Pc_tj_Montant_ht = 0, Pc_tj_Montant_tva = 0, Pc_tj_Num_TVA = 0, Pc_tva_codeliasse = "", Pc_type = 5, Pc_utilisateur = SessionInfo.Nom };
                                    }
                                    else if (Strings.Left(item.Ec_poste.ToString(), 1) == "2")
                                    {
                                        pc = new PlanComptable { Pc_numero = 0, Pc_P_Num_cent = 0, Pc_P_Num_cg = 0, Pc_P_Num_cl = 0, Pc_P_Num_cp = 0, Pc_Report = 0, Pc_abrege = "", Pc_compte = item.Ec_poste.ToString(), Pc_intitule = item.Pc_intitule, Pc_intitule_base = item.Pc_intitule, Pc_num_centralisation = 0, Pc_tj_bloque = 0, Pc_tj_Montant_en = 0, Pc_tj_Montant_ht = 0, Pc_tj_Montant_tva = 0, Pc_tj_Num_TVA = 0, Pc_tva_codeliasse = "", Pc_type = 6, Pc_utilisateur = SessionInfo.Nom };
                                    }
                                    else if (Strings.Left(item.Ec_poste.ToString(), 2) == "16" || Strings.Left(item.Ec_poste.ToString(), 2) == "13" || Strings.Left(item.Ec_poste.ToString(), 2) == "14" || Strings.Left(item.Ec_poste.ToString(), 1) == "1")
                                    {
                                        pc = new PlanComptable { Pc_numero = 0, Pc_P_Num_cent = 0, Pc_P_Num_cg = 0, Pc_P_Num_cl = 0, Pc_P_Num_cp = 0, Pc_Report = 0, Pc_abrege = "", Pc_compte = item.Ec_poste.ToString(), Pc_intitule = item.Pc_intitule, Pc_intitule_base = item.Pc_intitule, Pc_num_centralisation = 0, Pc_tj_bloque = 0, Pc_tj_Montant_en = 0, Pc_tj_Montant_ht = 0, Pc_tj_Montant_tva = 0, Pc_tj_Num_TVA = 0, Pc_tva_codeliasse = "", Pc_type = 3, Pc_utilisateur = SessionInfo.Nom };
                                    }
                                    else
                                    {
                                        pc = new PlanComptable { Pc_numero = 0, Pc_P_Num_cent = 0, Pc_P_Num_cg = 0, Pc_P_Num_cl = 0, Pc_P_Num_cp = 0, Pc_Report = 0, Pc_abrege = "", Pc_compte = item.Ec_poste.ToString(), Pc_intitule = item.Pc_intitule, Pc_intitule_base = item.Pc_intitule, Pc_num_centralisation = 0, Pc_tj_bloque = 0, Pc_tj_Montant_en = 0, Pc_tj_Montant_ht = 0, Pc_tj_Montant_tva = 0, Pc_tj_Num_TVA = 0, Pc_tva_codeliasse = "", Pc_type = 0, Pc_utilisateur = SessionInfo.Nom };
                                    }

                                    // Verifier que le compte n'existe pas déjà
                                    if (!this.m_liste_Comptes_Comptables.Any(o => o.Pc_compte == pc.Pc_compte))
                                    {
                                        ReponseCreationCompte? repcrecpt = await GestionCptPlanComptable.CreerCompteAsync(this.conn_str, SessionInfo.NomDossier!.Dossier!, SessionInfo.Nom!, pc);
                                        if (repcrecpt != null)
                                        {
                                            if (repcrecpt.IsSuccess)
                                            {
                                                this.Logger!.LogInformation("PageImportationFichierCSV ###### Compte " + pc.Pc_compte + " successfuly created ######");

                                                // After a success, every entry with the same account
                                                // has the creating entry's Pc_num_a_creer text
                                                // replaced by "@". For example, "Fournisseur,", the
                                                // title followed by a comma, becomes "@", so later
                                                // iterations skip those entries.
                                                string cpt = item.Ec_poste.ToString()!.Trim();
                                                foreach (var item1 in this.m_liste_ecritures)
                                                {
                                                    if (item1.Ec_poste.ToString()!.Trim() == cpt)
                                                    {
                                                        item1.Pc_num_a_creer = item1.Pc_num_a_creer!.Replace(item.Pc_num_a_creer!, "@");
                                                    }
                                                }

                                                if (item.Pc_num_a_creer!.Contains("@") == false)
                                                {
                                                    item.Pc_num_a_creer = "@" + item.Pc_num_a_creer;
                                                }

                                                // The new account is added to the list in memory so
                                                // the prefix checks in the rest of this loop and in
                                                // later checks find it without reloading.
                                                Classe.Compta.PlanComptable? item2 = new Classe.Compta.PlanComptable { Pc_compte = item.Ec_poste.ToString(), Pc_intitule = item.Pc_intitule! };
                                                this.m_liste_Comptes_Comptables.Add(item2);
                                            }
                                            else
                                            {
                                                // A failed creation is only logged; the entries stay
                                                // unmarked and no message is shown to the user.
                                                this.Logger!.LogError("PageImportationFichierCSV ###### Echec de la création du compte " + pc.Pc_compte! + " ######");
                                                this.Logger!.LogError("PageImportationFichierCSV ###### " + repcrecpt.Message! + " ######");
                                            }
                                        }
                                        else
                                        {
                                            this.Logger!.LogError("PageImportationFichierCSV ###### Echec de la création du compte " + pc.Pc_compte! + " ######");
                                        }
                                    }
                                }
                            }
                        }
                    }

                    this.Logger!.LogInformation("PageImportationFichierCSV ###### FIN CREATION INTITULES COMPTES SANS INTITULE ######");
                }
            }
            this.m_isLoading = false;
        }

        async Task EnregistrerLignes()
        {
            // Saving is one pass over m_liste_ecritures in a fixed order: optional client-specific
            // numbering, account creation, preparation and numbering of each entry, date and
            // journal settings, client number, then one bulk write.
            this.m_isLoading = true;  
            this.Logger!.LogInformation("PageImportationFichierCSV ###### DEBUT IMPORTATION FICHIER ######");

            if (this.m_liste_ecritures != null)
            {
                if (this.m_liste_ecritures.Count > 0)
                {
                    // Partie réservé à un client seulement
                    if (ConstantesAdministration.GetCleParametreApplication("CLIENT_AZALEE") == "1")
                    {
                        this.Logger!.LogInformation("PageImportationFichierCSV ###### CLIENT PARTICULIER ######");
                        List<EcritureComptable>? ListLigArchivee = await GestionCptEcritures.GetByPeriodeAsync(GestionBaseDeDonnees.ObtenirClefConnectionStringConfig(), SessionInfo.NomDossier!.Dossier!, this.m_debut_periode_actuelle.Year, this.m_debut_periode_actuelle.Month);

                        if (ListLigArchivee!.Count == 0)
                        {
                            foreach (EcritureComptable Ligne in this.m_liste_ecritures!)
                            {
                                // For an entry with a non-zero account and no title, an account
                                // record is built from the entry's account number.
                                if (Ligne.Ec_poste != 0 && string.IsNullOrEmpty(Ligne.Pc_intitule))
                                {
                                    PlanComptable? pc1 = new PlanComptable();
                                    pc1.Pc_compte = Ligne.Ec_poste.ToString();
                                    pc1.Pc_intitule = Ligne.Pc_intitule!;
                                    if (IsNumeric.Execute(Ligne.Pc_compte!.Left(1)) == true)
                                    {
                                        await GestionCptPlanComptable.CreerCompteAsync(this.conn_str, SessionInfo.NomDossier!.Dossier!, SessionInfo.Nom!, pc1);
                                    }
                                    else
                                    {
                                        foreach (EcritureComptable item1 in this.m_liste_ecritures!)
                                        {
                                            if (string.IsNullOrEmpty(Ligne.Pc_intitule) == false && item1.Ec_poste == Ligne.Ec_poste)
                                            {
                                                item1!.Pc_intitule = Ligne.Pc_intitule;
                                            }
                                        }
                                    }
                                }

                                // Entries still numbered 0 get the highest stored number for their
                                // journal in the period's year, plus one. Every carry-forward
                                // spelling is numbered under the single "REPORT" journal.
                                if (Ligne.Ec_num_ecr == 0)
                                {
                                    // Trouve le nombre maxi d'écriture comta
                                    if (Ligne.Ec_journal!.Trim() == "REPORT" || Ligne.Ec_journal!.Trim() == "REPORT-A-NOUVEAU" || Ligne.Ec_journal!.Trim() == "REPORT A NOUVEAU" || Ligne.Ec_journal!.Trim() == "REPORT-NOUVEAU" || Ligne.Ec_journal!.Trim() == "REPORT NOUVEAU" || Ligne.Ec_journal!.Trim() == "A_NOUVEAU" || Ligne.Ec_journal!.Trim() == "A NOUVEAU" || Ligne.Ec_journal!.Trim() == "A-NOUVEAU")
                                    {
                                        Ligne.Ec_numero = await GestionCptEcritures.GetNumeroEcritureMaxiJournalAsync(GestionBaseDeDonnees.ObtenirClefConnectionStringConfig(), SessionInfo.NomDossier!.Dossier!, "REPORT", this.m_periode_debut!.Annee!) + 1;
                                    }
                                    else
                                    {
                                        Ligne.Ec_numero = await GestionCptEcritures.GetNumeroEcritureMaxiJournalAsync(GestionBaseDeDonnees.ObtenirClefConnectionStringConfig(), SessionInfo.NomDossier!.Dossier!, Ligne.Ec_journal!, this.m_periode_debut!.Annee!) + 1;
                                    }

                                    Ligne.Ec_num_ecr = Ligne.Ec_numero!.Value;
                                }

                                // Inscrit le numéro d'écriture dans les autres écritures comptables affectées. 
                                if (string.IsNullOrEmpty(Ligne.Ec_num_a_creer) == false)
                                {
                                    foreach (String Num_a_creer in Ligne.Ec_num_a_creer!.Split(","))
                                    {
                                        if (string.IsNullOrEmpty(Num_a_creer) == false && Num_a_creer != "@")
                                        {
                                            foreach (EcritureComptable ligne1 in this.m_liste_ecritures!)
                                            {
                                                if (ligne1.Ec_num_a_creer!.Contains(Num_a_creer!))
                                                {
                                                    if(string.IsNullOrEmpty(ligne1.Ec_num_a_creer!)== false)
                                                    {
                                                        if (ligne1.Ec_num_a_creer!.Replace(" ", "").Length > Num_a_creer!.Length)
                                                        {
                                                            ligne1.Ec_num_a_creer = ligne1.Ec_num_a_creer!.Replace(Num_a_creer!, "");
                                                            if (ligne1.Ec_num_a_creer!.StartsWith(",") == true && ligne1.Ec_num_a_creer!.Replace(" ", "").Length > 1)
                                                            {
                                                                ligne1.Ec_num_a_creer = ligne1.Ec_num_a_creer.Remove(0, 1);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            ligne1.Ec_num_a_creer = "@";
                                                        }

                                                        ligne1.Ec_num_ecr_temp!.Add(Ligne.Ec_num_ecr);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    // The list is emptied so the second numbering pass below does
                                    // not handle the same tokens again.
                                    Ligne.Ec_num_a_creer = "";
                                }
                            }

                            // Contrôler les veilles écritures archivés et compter le nombre 
                            foreach (EcritureComptable item2 in this.m_liste_ecritures)
                            {
                                if (ListLigArchivee.Any(p => p.Ec_journal == item2.Ec_journal && p.Ec_montant_debit == item2.Ec_montant_debit && p.Ec_montant_credit == item2.Ec_montant_credit && p.Ec_poste == item2.Ec_poste && p.Ec_contrepartie == item2.Ec_contrepartie && p.Ec_ref == item2.Ec_ref && p.Ec_libelle == item2.Ec_libelle && p.Ec_date_ecr == item2.Ec_date_ecr && p.Ec_tag == item2.Ec_tag))
                                {
                                    item2.Ec_doublons = item2.Ec_doublons + 1;
                                }
                            }
                        }
                    }

                    // Missing accounts are created before the entries are written, so the bulk
                    // insert refers to accounts that now exist.
                    await CreerIntitulesAbsents();

                    this.Logger!.LogInformation("PageImportationFichierCSV ###### DEBUT DE L'ECRITURE DANS FRM. CPT. ECRITURES ######");
                    // Ecriture des infos dans les tables frm. cpt. 
                    foreach (EcritureComptable item4 in this.m_liste_ecritures)
                    {
                        // A non-numeric counterpart is copied into Ec_lettrage; a numeric one
                        // stays as an account number.
                        if (item4.Ec_contrepartie != "")
                        {
                            if (IsNumeric.Execute(item4.Ec_contrepartie!.Trim()) == true)
                            {
                            }
                            else
                            {
                                item4.Ec_lettrage = item4.Ec_contrepartie!.Trim();
                            }
                        }
                        else
                        {
                            item4.Ec_contrepartie = "";
                        }

                        if (item4.Ec_Client == null)
                        {
                            item4.Ec_Client = "";
                        }

                        // Convert.ToDecimal on a null amount gives 0, so the null debit or credit
                        // set during import is written as 0, rounded to two decimals.
                        item4.Ec_montant_debit = Convert.ToDecimal(Math.Round(Convert.ToDecimal(item4.Ec_montant_debit), 2));
                        item4.Ec_montant_credit = Convert.ToDecimal(Math.Round(Convert.ToDecimal(item4.Ec_montant_credit), 2));

                        // Entries whose Ec_numero is still 0 are numbered the same way as in the
                        // client branch. A null Ec_numero is not equal to 0 and is left as it is.
                        if (item4.Ec_numero == 0)
                        {
                            // Trouve le nombre maxi d'écriture comta
                            if (item4.Ec_journal!.Trim() == "REPORT" || item4.Ec_journal!.Trim() == "REPORT-A-NOUVEAU" || item4.Ec_journal!.Trim() == "REPORT A NOUVEAU" || item4.Ec_journal!.Trim() == "REPORT-NOUVEAU" || item4.Ec_journal!.Trim() == "REPORT NOUVEAU" || item4.Ec_journal!.Trim() == "A_NOUVEAU" || item4.Ec_journal!.Trim() == "A NOUVEAU" || item4.Ec_journal!.Trim() == "A-NOUVEAU")
                            {
                                item4.Ec_numero = await GestionCptEcritures.GetNumeroEcritureMaxiJournalAsync(GestionBaseDeDonnees.ObtenirClefConnectionStringConfig(), SessionInfo.NomDossier!.Dossier!, "REPORT", this.m_periode_debut!.Annee!) + 1;
                            }
                            else
                            {
                                item4.Ec_numero = await GestionCptEcritures.GetNumeroEcritureMaxiJournalAsync(GestionBaseDeDonnees.ObtenirClefConnectionStringConfig(), SessionInfo.NomDossier!.Dossier!, item4.Ec_journal!, this.m_periode_debut!.Annee!) + 1;
                            }

                            item4.Ec_num_ecr = item4.Ec_numero!.Value;
                        }

                        // Inscrit le numéro d'écriture dans les autres écritures comptables affectées. 
                        if (string.IsNullOrEmpty(item4.Ec_num_a_creer) == false)
                        {
                            foreach (String Num_a_creer in item4.Ec_num_a_creer!.Split(","))
                            {
                                if (string.IsNullOrEmpty(Num_a_creer) == false && Num_a_creer != "@")
                                {
                                    foreach (EcritureComptable ligne1 in this.m_liste_ecritures)
                                    {
                                        if (ligne1.Ec_num_a_creer!.Contains(Num_a_creer!))
                                        {
                                            if(string.IsNullOrEmpty(ligne1.Ec_num_a_creer) == false)
                                            {
                                                if (ligne1.Ec_num_a_creer!.Replace(" ", "").Length > Num_a_creer!.Length)
                                                {
                                                    ligne1.Ec_num_a_creer = ligne1.Ec_num_a_creer!.Replace(Num_a_creer!, "");
                                                    if (ligne1.Ec_num_a_creer!.StartsWith(",") == true && ligne1.Ec_num_a_creer!.Replace(" ", "").Length > 1)
                                                    {
                                                        ligne1.Ec_num_a_creer = ligne1.Ec_num_a_creer.Remove(0, 1);
                                                    }
                                                }
                                                else
                                                {
                                                    ligne1.Ec_num_a_creer = "@";
                                                }

                                                ligne1.Ec_num_ecr_temp!.Add(item4.Ec_num_ecr);
                                            }
                                        }
                                    }
                                }
                            }

                            item4.Ec_num_a_creer = "";
                        }
                    }

                    // Vérifier la date de l'écriture et en fonction du paramétrage la changer (date début ou date fin)
                    if (ConstantesAdministration.GetCleParametreApplication("DATE_AU_PREMIER_OU_DERNIER") == "1")
                    {
                        if (this.m_debut_periode_actuelle != this.m_fin_periode_actuelle)
                        {
                            string RepDate = await ModalSelectionDate!.OpenModal(this.m_debut_periode_actuelle, this.m_fin_periode_actuelle);
                            if (RepDate == "2025-01-100-01-01")
                            {
                                ModalMessageErreurRef!.Show("Information", new List<string> { "Vous devez choisir une date !" });
                                this.m_isLoading = false;
                                return;
                            }
                            else
                            {
                                if (RepDate == "2024-01-099-01-01")
                                {
                                    // Rien à faire
                                }
                                else if (RepDate == "2024-01-098-01-01")
                                {
                                    foreach (EcritureComptable item6 in this.m_liste_ecritures)
                                    {
                                        item6.Ec_date_ecr = this.m_debut_periode_actuelle;
                                    }
                                }
                                else
                                {
                                    foreach (EcritureComptable item6 in this.m_liste_ecritures)
                                    {
                                        item6.Ec_date_ecr = this.m_fin_periode_actuelle;
                                    }
                                }
                            }
                        }
                    }

                    // Changer code journal 
                    if (this.m_liste_ecritures.Count > 0)
                    {
                        // The journal rename ignores case, and entry codes are trimmed before
                        // comparing. Each matching distinct code is then replaced on entries whose
                        // untrimmed code has the same case-insensitive value.
                        if (this.m_liste_ecritures.Any(p => p.Ec_journal!.Trim().ToLower() == this.m_remplacer_code_journal!.ToLower()))
                        {
                            foreach (string? item4 in this.m_liste_ecritures.Select(p => p.Ec_journal).Distinct().ToList())
                            {
                                if (item4!.Trim().ToLower() == this.m_remplacer_code_journal!.ToLower())
                                {
                                    foreach (EcritureComptable item5 in this.m_liste_ecritures.Where(p => p.Ec_journal!.ToLower() == item4!.ToLower()).ToList())
                                    {
                                        item5.Ec_journal = this.m_remplacer_code_journal_nouveau;
                                    }
                                }
                            }
                        }
                    }

                    // Affecter un numéro client pour toutes les écritures
                    if (!string.IsNullOrEmpty(this.m_affecter_num_cli) == true)
                    {
                        // Every entry gets the client number; with the blocking option, Ec_etat is
                        // also set to 2.
                        if (this.m_bloquer_centralisateur == true)
                        {
                            foreach (EcritureComptable item in this.m_liste_ecritures)
                            {
                                item.Ec_etat = 2;
                                item.Ec_Client = this.m_affecter_num_cli;
                            }
                        }
                        else
                        {
                            foreach (EcritureComptable item in this.m_liste_ecritures)
                            {
                                item.Ec_Client = this.m_affecter_num_cli;
                            }
                        }
                    }

                    // The whole list is written in one call, and the reply is assumed to be
                    // non-null.
                    ReponseHeleModeles<EcritureComptable>? importlignes =await GestionCptEcritures.CreerEnMasseAsync(this.conn_str, SessionInfo.NomDossier!.Dossier!,SessionInfo.Nom!,m_liste_ecritures!);
                    this.Logger!.LogInformation("PageImportationFichierCSV ###### FIN DE L'ECRITURE DANS FRM. CPT. ECRITURES ######");
                    // DEBUT => Accrire dans le fichier log si une erreur est rencontrée 
                    if (importlignes!.IsSuccess)
                    {
                        // FIN => Accrire dans le fichier log si une erreur est rencontrée 
                        this.Logger!.LogInformation("PageImportationFichierCSV ###### " + importlignes!.Message + " ######");
                        this.Logger!.LogInformation("PageImportationFichierCSV ###### FIN DE L'IMPORTATION DU FICHIER ######");

                        // DEBUT => Vider les tables de travail
                        ReponseServeur? reponseSauvegarde2= await GestionCptImportEcritures.SupprimerToutAsync(GestionBaseDeDonnees.ObtenirClefConnectionStringConfig(), SessionInfo.NomDossier!.Dossier!);
                        if (!reponseSauvegarde2.IsSuccess)
                        {
                            this.m_isLoading = false;
                            return;
                        }

                        ReponseServeur? reponseSauvegarde = await GestionCptImportEcritureLignes.SupprimerToutAsync(GestionBaseDeDonnees.ObtenirClefConnectionStringConfig(), SessionInfo.NomDossier!.Dossier!);
                        if (!reponseSauvegarde.IsSuccess)
                        {
                            this.m_isLoading = false;
                            return;
                        }
                        // FIN => Vider les tables de travail
                        ModalMessageSuccesRef!.Show("Succès", new List<string> { reponseSauvegarde.Message!, "", "La page va se rafraichir." });
                        this.m_isLoading = false;
                    }
                    else
                    {
                        // A failed bulk write is only logged, at information level, and no modal
                        // is shown.
                        this.Logger!.LogInformation("PageImportationFichierCSV ###### " + importlignes.Message + " ######");
                        this.Logger!.LogInformation("PageImportationFichierCSV ###### FIN DE L'IMPORTATION DU FICHIER ######");
                        this.m_isLoading = false;
                    }
                }
                else
                {
                    // An empty entry list writes nothing and only logs.
                    this.Logger!.LogInformation("PageImportationFichierCSV ###### " + "Aucune ligne enregistrée" + " ######");
                    this.Logger!.LogInformation("PageImportationFichierCSV ###### FIN DE L'IMPORTATION FICHIER ######");
                    this.m_isLoading = false;
                }
            }
        }
    }
    // FIN => Classe de la page PageImportationFichierCSV
}
