/*
 * Manages the page's per-account tabs of accounting entries, exports a tab's entries as CSV, Excel
 * or PDF and offers to email the file, and maps keyboard events sent from JavaScript to account
 * and row navigation. The tabs live in the shared list m_UserTabs, and m_UserIndex points at the
 * active one, which Enter_Press reads. Every export runs the same steps: refuse an empty tab, turn
 * each entry into an EcritureData row, build a timestamped file name, ask the matching service for
 * the file, then pass it to EnvoyerMail. Keyboard calls only reach this component after
 * InitKeyboardEvents has handed JavaScript a reference to it, and DisableKeyboardEvents releases
 * that reference.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using BraleZo.Siteweb.Services;
using MudBlazor;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Navigations;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.JSInterop;
using static BraleZo.Siteweb.Classe.Divers.Constantes;
using Syncfusion.Blazor;

namespace BraleZo.Siteweb.Components.Pages.Compta.Visu
{
    public partial class PageVisualisationEcritures
    {
        #region Gestion de la tab
        /// <summary>
        /// Builds a tab for one account and makes it the active tab. The working list and
        /// m_OriginalEcritures_Comptable are filled by separate Clone calls on each entry of the
        /// caller's list. The display mode is copied from the page's m_modeAffichage as it is at
        /// this moment. For Cc_Id "4110001" and Nom "ALPHA", the label is "4110001 ALPHA".
        /// </summary>
        public async void AddTabClient(Guid id, ExerciceComptable exerciceComptable, Client_Affichage client_affichage, List<EcritureComptable> ecritures, DateTime startDate, DateTime endDate, DateTime minDate, DateTime maxDate, int currentPlanIndex)
        {
            try
            {
                var tab_user = new Tab_EcrituresComptables()
                {
                    m_exerciceComptable = exerciceComptable,
                    m_mode_affichage = m_modeAffichage,
                    m_id_tab = id,
                    m_nom_compte = client_affichage.Nom,
                    m_poste_plan_comptable = client_affichage.Cc_Id,
                    m_Label = client_affichage.Cc_Id + " " + client_affichage.Nom,
                    m_Ecritures_Comptable = ecritures.Select(e => e.Clone()).ToList(),
                    m_OriginalEcritures_Comptable = ecritures.Select(e => e.Clone()).ToList(),
                    m_StartDate = startDate,
                    m_EndDate = endDate,
                    m_DateMinSelect = minDate,
                    m_DateMaxSelec = maxDate,
                    m_CurrentPlanIndex = currentPlanIndex,
                    m_clientAffichage = client_affichage,
                    m_dic_sum_exercice_prec = new Dictionary<string, decimal>(),
                };

                // The tab is appended and the index set to the last position, so it becomes
                // selected. With two tabs already open, m_UserIndex becomes 2.
                m_UserTabs.Add(tab_user);
                m_UserIndex = m_UserTabs.Count - 1;
                m_stateHasChanged = true;

                // The period amounts are computed on the tab's own cloned entries once it is in
                // the list, and the render request follows so the totals show up.
                tab_user.Calcul_montants_periode();
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                // As an async void method, the caller can neither await this method nor observe
                // its exceptions, so failures are shown in the error dialog here.
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'ajout de la tab", ex.ToString());
            }
        }
        public void RemoveTab(Guid id)
        {
            try
            {
                // SingleOrDefault returns null for an unknown id, and then nothing is removed. It
                // throws if two tabs share the id, and the catch below reports that.
                var tab = m_UserTabs.SingleOrDefault(t => Equals(t.m_id_tab, id));

                if (tab != null)
                {
                    m_UserTabs.Remove(tab);
                    m_stateHasChanged = true;
                }
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur lors de la suppression de la tab", ex.ToString());
            }
        }
        private void AddTabCallback()
        {
            // The add-tab button does not create a tab itself; it calls RecupPlanComptable_Client.
            RecupPlanComptable_Client();
        }
        private void CloseTabCallback(MudTabPanel panel)
        {
            // The panel's ID must hold a boxed Guid, the m_id_tab given in AddTabClient. Any other
            // type throws InvalidCastException here, before RemoveTab's try block.
            RemoveTab((Guid)panel.ID);
        }
        private void AfficherDatesSaisie()
        {
            try
            {
                // Each call flips the flag, so two calls bring the columns back to their first
                // state.
                m_cacher_colonnes = !m_cacher_colonnes;
            }
            catch (Exception ex)
            {
                ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion

        #region Export
        /// <summary>
        /// Exportation du fichier csv.
        /// </summary>
        private async Task ExportVersCSV(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData> test = null;

                string nom_fichier = "";

                // With a null or empty list the user sees a warning and nothing is exported or
                // mailed.
                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    if (Snackbar != null)
                        Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                    return;
                }

                // Only an Ec_deb_cred of exactly "D" fills Debit. Any other value, including null
                // or lowercase "d", puts the amount in Credit. An amount of 150 with "C" gives
                // Debit "" and Credit "150".
                test = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D"
                     ? e.Ec_montant.ToString() : "",

                    Credit = e.Ec_deb_cred != "D"
                     ? e.Ec_montant.ToString() : "",

                    Lettrage = e.Ec_lettrage

                }).ToList();

                // The name follows the pattern account_name_dd-MM-yyyy_HH-mm-ss.csv. Its
                // resolution is one second, so two exports of the same tab in the same second get
                // the same name.
                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.csv";

                // Définition des colonnes
                var dic = new Dictionary<string, ColonneExcel>
                    {
                           { "Date", new ColonneExcel { Entete = "Date" } },
                           { "JO", new ColonneExcel { Entete = "JO." } },
                           { "Libelle", new ColonneExcel { Entete = "Libellé" } },
                           { "Reference", new ColonneExcel { Entete = "Référence" } },
                           { "Debit", new ColonneExcel { Entete = "Débit" } },
                           { "Credit", new ColonneExcel { Entete = "Credit" } },
                           { "Lettrage", new ColonneExcel { Entete = "Lettrage" } },
                    };

                //Exportation du fichier
                var value = await CSVService.ExportToCsvAsync(test, nom_fichier, dic);

                // A null result from the service ends the export quietly, so no mail is offered.
                if (value == null)
                    return;

                // The CSV text becomes UTF-8 bytes through Encoding.UTF8.GetBytes, which writes no
                // byte order mark.
                var fichiers = new List<(byte[] FileContent, string FileName, string MimeType)>
                {
                    // Ajoutez autant de fichiers que vous souhaitez
                    (System.Text.Encoding.UTF8.GetBytes(value), nom_fichier, "text/csv") ,
                };

                // The mail step is reached only after a file has been produced.
                await EnvoyerMail(fichiers);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }



        /// <summary>
        /// Exportation du fichier excel.
        /// </summary>
        private async Task ExportVersExcel(Tab_EcrituresComptables tab)
        {
            try
            {
                List<EcritureData> test = null;

                string nom_fichier = "";

                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Export annulé car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    if (Snackbar != null)
                        Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                    return;
                }

                // The debit and credit split is the same as in the CSV export: only "D" counts as
                // a debit.
                test = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D"
                     ? e.Ec_montant.ToString() : "",

                    Credit = e.Ec_deb_cred != "D"
                     ? e.Ec_montant.ToString() : "",

                    Lettrage = e.Ec_lettrage

                }).ToList();

                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.xlsx";

                // Définition des colonnes
                var dic = new Dictionary<string, ColonneExcel>
                    {
                           { "Date", new ColonneExcel { Entete = "Date" } },
                           { "JO", new ColonneExcel { Entete = "JO." } },
                           { "Libelle", new ColonneExcel { Entete = "Libellé" } },
                           { "Reference", new ColonneExcel { Entete = "Référence" } },
                           { "Debit", new ColonneExcel { Entete = "Débit" } },
                           { "Credit", new ColonneExcel { Entete = "Credit" } },
                           { "Lettrage", new ColonneExcel { Entete = "Lettrage" } },
                    };

                //Exportation du fichier
                byte[] value = await ExcelService.ExportToExcelAsync(test, nom_fichier, dic);

                // The Excel service already returns bytes, so no encoding step is needed, unlike
                // the CSV path.
                if (value == null)
                    return;

                // The attachment carries the Office Open XML spreadsheet MIME type so mail clients
                // recognise the .xlsx file.
                var fichiers = new List<(byte[] FileContent, string FileName, string MimeType)>
                {
                    // Ajoutez autant de fichiers que vous souhaitez
                    (value, nom_fichier, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet") ,
                };

                await EnvoyerMail(fichiers);

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }



        /// <summary>
        /// Exportation du fichier PDF.
        /// </summary>
        private async Task ExportVersPDF(Tab_EcrituresComptables tab)
        {
            try
            {
                //1.Initialisation
                string nom_fichier = "";

                if (tab.m_Ecritures_Comptable == null || tab.m_Ecritures_Comptable.Count <= 0)
                {
                    Snackbar.Add("Impression annulée car aucune écritures n'est présente dans le tableau.", Severity.Warning);
                    if (Snackbar != null)
                        Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                    return;
                }

                var donnees = tab.m_Ecritures_Comptable.Select(e => new EcritureData
                {
                    Date = e.Ec_date_ecr,
                    JO = e.Ec_journal,
                    Libelle = e.Ec_libelle,
                    Reference = e.Ec_ref,
                    Debit = e.Ec_deb_cred == "D"
                     ? e.Ec_montant.ToString() : "",

                    Credit = e.Ec_deb_cred != "D"
                     ? e.Ec_montant.ToString() : "",

                    Lettrage = e.Ec_lettrage

                }).ToList();

                //2.Récupération du nom du fichier
                nom_fichier = $"{tab.m_poste_plan_comptable}_{tab.m_nom_compte}_{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss")}.pdf";

                //3.Récupérer la visualisation de la colonne solde
                bool afficher_colonne_solde = false;
                // ShowMessageBox returns a nullable bool. "Oui" gives true, while "Non" and
                // closing the box give null, which GetValueOrDefault turns into false. The solde
                // column is therefore hidden unless the user confirms.
                afficher_colonne_solde = (await DialogService.ShowMessageBox("SOLDE",
                   "Souhaitez-vous afficher la colonne 'SOLDE' ?", yesText: "Oui", cancelText: "Non")).GetValueOrDefault();

                //4.Ajout des données pour le pdf
                byte[] value =
                    await PDFService.GenerateTableau_EcrituresComptable_PDFAsync(nom_fichier, donnees, tab, afficher_colonne_solde);

                if (value == null)
                    return;

                var fichiers = new List<(byte[] FileContent, string FileName, string MimeType)>
                {
                    // Ajoutez autant de fichiers que vous souhaitez
                    (value, nom_fichier, "application/pdf") ,
                };

                await EnvoyerMail(fichiers);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Envoyer un mail.
        /// </summary>
        private async Task EnvoyerMail(List<(byte[] FileContent, string FileName, string MimeType)> fichiers, List<string> liste_destinataires = null)
        {
            // Asks whether to mail the files, collects recipients if none were passed in, then
            // sends. Each refusal or cancel returns early without sending.
            try
            {
                //SI on n'a pas le paramétrage d'envoi
                if (ParametresService.m_Parametres != null && !ParametresService.m_Parametres.m_comptabilite_demander_envoi_par_mail)
                    return;

                //SINON on pose la deuxieme question
                bool valeur = await UtilService.PoserQuestionBinaire("ENVOYER UN MAIL", "Souhaitez-vous envoyer le fichier exporté par mail ?", "OUI", "NON");

                if (valeur == false)
                    return;

                // Recipients passed by the caller skip the dialog. None of the callers in this
                // file pass any, so they always get the dialog.
                if (liste_destinataires == null || liste_destinataires.Count <= 0)
                {
                    // Ouvrir la modal
                    var parameters = new DialogParameters();
                    parameters.Add("Description", "Renseigner l'adresse mail du/des destinataires:");

                    var dialog = DialogService.Show<DialogRecupMail>("Envoi de l'email", parameters);
                    var result = await dialog.Result;

                    if (!result.Canceled)
                    {
                        // The dialog's data is cast to List<string>. Any other type throws
                        // InvalidCastException, which the outer catch reports.
                        liste_destinataires = (List<string>)result.Data;

                        if (liste_destinataires == null || liste_destinataires.Count <= 0)
                        {
                            Snackbar.Add("Envoi de l'email annulé car aucun destinataire n'a été récupéré.", Severity.Info);
                            if (Snackbar != null)
                                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                            return;
                        }

                    }
                    else
                    {
                        Snackbar.Add("Envoi de l'email annulé par l'utilisateur.", Severity.Info);
                        if (Snackbar != null)
                            Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                        return;
                    }

                }

                // The send has its own try block, so a send failure is reported and the method
                // still reaches the render request below.
                try
                {
                    string sujet = "Fichier CSV des écritures comptable";
                    string message = @"
                                        <html>
                                        <body>
                                            <p>Madame, Monsieur,</p>
                                            <br />
                                            <p>Veuillez trouver en pièce(s) jointe(s) le(s) fichier(s) d'écritures comptables.</p>
                                            <p>Merci.</p>
                                        </body>
                                        </html>";

                    await EmailService.EnvoyerEmailInBackground(liste_destinataires, sujet, message, fichiers);
                }
                catch (Exception ex)
                {
                    await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }

                // The render request refreshes the page once the sending step is done.
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion

        #region Gestion des actions Keyboard

        //Enlevement du focus sur un bouton
        private async Task RemoveFocusFromButton(string buttonId)
        {
            // Calls the page script's removeFocusFromButton function with the button's id.
            await JSRuntime.InvokeVoidAsync("removeFocusFromButton", buttonId);
        }

        //Initialisation des events Keyboard
        private async Task InitKeyboardEvents()
        {
            // The reference lets the script call this component's JSInvokable methods, and
            // "dialog" is passed along with it. This must run before any key handler can reach the
            // methods below.
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "dialog");
        }

        //Désactivation des events Keyboard
        private async Task DisableKeyboardEvents()
        {
            try
            {
                //Désactivation events keyboard
                if (m_dotNetHelper != null)
                {
                    // Key events are unregistered before the reference is released, so the script
                    // stops calling into it first.
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        //Gestion keypress clavier
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
        }

        //Gestion key press GAUCHE clavier
        [JSInvokable("FlecheGauche_clicked")]
        public void FlecheGauche_clicked()
        {
            // The left arrow moves to the previous account of the chart through
            // PlanComptablePrecedent.
            PlanComptablePrecedent();
        }

        //Gestion key press DROITE clavier
        [JSInvokable("FlecheDroite_clicked")]
        public void FlecheDroite_clicked()
        {
            // The right arrow moves to the next account through PlanComptableSuivant.
            PlanComptableSuivant();
        }

        //Gestion key press HAUT clavier
        [JSInvokable("FlecheHaut_clicked")]
        public async void FlecheHaut_clicked()
        {
            try
            {
                // The false argument is the plain move also used by Enter_Press in the viewing
                // modes. The render is requested before the scroll call so the script scrolls to
                // the newly selected row.
                SelectionLignePrecedente(false);
                this.StateHasChanged();

                await JSRuntime.InvokeVoidAsync("scrollToSelectedRow");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        //Gestion key press BAS clavier
        [JSInvokable("FlecheBas_clicked")]
        public async void FlecheBas_clicked()
        {
            try
            {
                // Same order as the up arrow: change the selection, request a render, then scroll
                // the row into view.
                SelectionLigneSuivante(false);
                this.StateHasChanged();

                await JSRuntime.InvokeVoidAsync("scrollToSelectedRow");
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        //Gestion key press CLIC clavier
        [JSInvokable("Enter_Press")]
        public async void Enter_Press()
        {
            try
            {
                // An index outside the list throws ArgumentOutOfRangeException, for instance when
                // no tab is open, and the catch reports it. The null check only covers a null
                // entry in the list.
                var tab = m_UserTabs[m_UserIndex];

                if (tab == null)
                    throw new ArgumentNullException("Impossible de récupérer la tab en cours.");

                // In the two letter-matching modes, Enter moves down with true. In the two viewing
                // modes it moves down with false. Any other m_selection value leaves the selection
                // where it is.
                if (tab.m_selection == "Correction lettrage pointage" || tab.m_selection == "Lettrage pointage")
                {
                    SelectionLigneSuivante(true);
                    return;
                }

                if (tab.m_selection == "Tout voir" || tab.m_selection == "Non lettrées")
                {
                    SelectionLigneSuivante(false);
                    return;
                }

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        #endregion
    }
}
