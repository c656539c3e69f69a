/*
 * Dialog for creating or editing an entry guide: a header made of a label and a journal, plus a
 * grid of lines that each say how an entry line's account, label, reference, amount and
 * debit/credit side are obtained. On init, ChargerPage reads an optional id query parameter and
 * loads the active journals. When m_guide is passed, it also copies that guide's id, label, order
 * and lines into the fields. Entry is keyboard driven: Enter in an edit input goes through
 * KeyDownHandler to TraiterColonneToucheEntree, which validates the cell and opens the next one
 * through SelectCellule, while leaving a cell otherwise goes through CellDeselectingHandler, which
 * only validates. Enregistrer checks header and lines, saves through GuideSaisie.EnregistrerGuide
 * under a timed cancellation token and closes the dialog with the guide, and FermerPage cancels
 * that token and unhooks navigation.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq.Expressions;

namespace BraleZo.Siteweb.Components.Dialog.Compta.Saisie
{
    /// <summary>
    /// DialogGuideSaisie.
    /// </summary>
    /// <seealso cref="MudBlazor.MudDialog" />
    public partial class DialogGuideSaisie : IDisposable
    {
        /// <summary>
        /// Title shown by the dialog; ChargerPage replaces it with a creation title, or with a
        /// modification title that includes the guide id.
        /// </summary>
        private string m_titre = "Création / modification guide de saisie";

        /// <summary>
        /// Help text for the account code column: V is a fixed value, and each other letter means
        /// the account is picked at entry time from the named kind of account.
        /// TraiterColonneToucheEntree accepts exactly these eight letters.
        /// </summary>
        private readonly string codes = "V = Valeur fixe \n------ à saisir ------\nX = Plan comptable général\nF = Compte fournisseur\nP = Compte du personnel\nG = Compte courant associé\nC = Compte client\nI = Immobilisation\nT = Compte de Tiers";

        /// <summary>
        /// Help text for the amount rule column: a reference line number followed by +, -, A for a
        /// range, % with a rate, / or : with a rate. The rule is stored as typed and is not parsed
        /// in this class.
        /// </summary>
        private readonly string code_regle = "n° de la ligne de référence suivi de : \n+ ou - pour additionner  ou soustraire les lignes\nA pour sommer les lignes de n1 A n2 \n% suivi du taux pour le calcul du pourcentage\n/ calcul TVA sur TTC ( suivi du taux)\n: calcul HT  sur TTC (suivi du taux)";

        /// <summary>
        /// Help text for the label, reference and amount code columns; TraiterColonneToucheEntree
        /// accepts only V or S there.
        /// </summary>
        private readonly string valeur_fixe_saisir = "V = Valeur Fixe\nS = A saisir";
        
        [CascadingParameter]
        // Contient toutes les informations concernant cette instance de dialogue.
        private MudDialogInstance MudDialog { get; set; }

        /// <summary>
        /// Guide to edit; when null the dialog works in creation mode and starts with no lines.
        /// </summary>
        [Parameter]
        public GuideSaisie m_guide { get; set; }

        /// <summary>
        /// Selected journal; ChargerPage overwrites it from the first line of an edited guide.
        /// AjouterLigne copies its code into every new line, so VerifEntete requires it before
        /// lines are added.
        /// </summary>
        [Parameter]
        public JournalComptable m_journal_sel { get; set; }

        /// <summary>
        /// Guide label; VerifEntete rejects it when it is empty or shorter than 5 characters once
        /// trimmed.
        /// </summary>
        [MaxLength(4, ErrorMessage = "Le libellé du guide doit contenir au maximum 4 caractères.")]
        private string m_lib_guide { get; set; } = "";

        /// <summary>
        /// Guide id, taken from the id query parameter and then from m_guide when editing; it is
        /// copied into Eg_guide of each new line and into Gs_id on save, and stays 0 when neither
        /// source gives one.
        /// </summary>
        private int m_id_guide { get; set; }

        /// <summary>
        /// Journals offered in the combo, limited by ChargerPage to those not flagged inactive.
        /// </summary>
        private List<JournalComptable> m_liste_journaux;

        /// <summary>
        /// Display order of the guide, carried over from m_guide and written back unchanged on
        /// save.
        /// </summary>
        private int m_ordre_guide;

        /// <summary>
        /// Guide lines bound to the grid; for an edited guide this is the same list instance as
        /// m_guide.Liste_elem, so grid edits change that list in place.
        /// </summary>
        private List<ElemGuideSaisie> m_lignes;

        /// <summary>
        /// Grid reference; rows are found through Eg_num_ligne by the GetRowIndexByPrimaryKey
        /// calls.
        /// </summary>
        private SfGrid<ElemGuideSaisie> m_grid { get; set; }

        private bool m_showCloseIcon;

        private bool m_flag_select_cell;

        /// <summary>
        /// Token source for the current server request, created with a timeout of
        /// Constantes.m_timeOut_requete seconds by ChargerPage and Enregistrer, and cancelled,
        /// disposed and reset to null by FermerPage.
        /// </summary>
        private CancellationTokenSource m_cancellationToken;

        private bool m_disable_entete;

        private bool m_traiter_colonne_en_cours;

        /// <summary>
        /// Column name of the last cell saved through CellSavedHandler.
        /// </summary>
        private string m_colonne_en_cours_edition;

        /// <summary>
        /// Journal combo reference, used by VerifEntete to move focus there when no journal is
        /// selected.
        /// </summary>
        private SfComboBox<JournalComptable, JournalComptable> combo_journal;

        private bool m_isloading;
        /// <summary>
        /// The setter re-renders at once, so the loading indicator shows even while ChargerPage is
        /// still awaiting.
        /// </summary>
        private bool m_isLoading
        {
            get => m_isloading;
            set
            {
                m_isloading = value;
                this.StateHasChanged();
            }
        }

        /// <summary>
        /// True while KeyDownHandler handles Enter, so CellDeselectingHandler, raised by the same
        /// focus change, does not validate the column a second time.
        /// </summary>
        private bool click_enter;
        /// <summary>
        /// Reentrancy guard shared by CellSavedHandler and CellDeselectingHandler: while one runs,
        /// the other returns at once. Both reset it in their finally blocks.
        /// </summary>
        private bool m_selection_en_cours;


        /// <summary>
        /// Subscribes to navigation first so that leaving the page releases the request token.
        /// ChargerPage is async void, so it is not awaited here and reports its own errors.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                NavigationManager.LocationChanged += OnLocationChanged;
                ChargerPage();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de l'initialisation de la page", ex.ToString());
            }
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            try
            {
                if (!firstRender)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
        /// <summary>
        /// Any navigation while the dialog is open releases the pending request and unsubscribes
        /// this handler.
        /// </summary>
        private async void OnLocationChanged(object sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        {
            try
            {
               FermerPage();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }
        /// <summary>
        /// Shares FermerPage with navigation; a second call is harmless because removing a delegate
        /// that is not subscribed does nothing and the token is already null.
        /// </summary>
        public async void Dispose()
        {
            try
            {
                FermerPage();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void FermerPage()
        {
            try
            {
                // Unsubscribing first keeps navigation events from reaching this instance after it
                // is closed.
                NavigationManager.LocationChanged -= OnLocationChanged;
                // Annuler la requête si elle est en cours
                if (m_cancellationToken != null)
                {
                    // Cancel throws ObjectDisposedException when the source is already disposed;
                    // that case is ignored so that Dispose and the null reset below still run.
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
                    m_cancellationToken.Dispose();
                    // Null marks that nothing is left to cancel, so a later call skips this block.
                    m_cancellationToken = null;
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }

        // Charger page 
        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                try
                {
                    // Get array of query parameters with DOBLAGEN and all entered parameters
                    Uri uri = new Uri(NavigationManager.Uri);
                    // Parses the query string into a key/value dictionary. For example, "?id=12"
                    // sets m_id_guide to 12, while a missing id leaves it at 0; a non-numeric id
                    // makes Convert.ToInt32 throw, and the inner catch reports it.
                    Dictionary<string, Microsoft.Extensions.Primitives.StringValues> p_DoblagenParametersEnumeration = QueryHelpers.ParseQuery(uri.Query);
                    string id;
                    id = p_DoblagenParametersEnumeration.TryGetValue("id", out Microsoft.Extensions.Primitives.StringValues IDvalue) ? IDvalue.ToString() : string.Empty;
                    
                    if (!string.IsNullOrEmpty(id))
                    {
                        m_id_guide = Convert.ToInt32(id);
                    }

                    // Créer un CancellationTokenSource avec un délai d'expiration
                    m_cancellationToken = new CancellationTokenSource();
                    // The request is cancelled automatically if it is still running when the
                    // timeout elapses.
                    m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                    m_liste_journaux = await JournalComptable.RecupJournalCompta(false , DataService , DialogService , m_cancellationToken.Token);
                    // A null or empty journal list ends loading after a message; the finally block
                    // still clears the loading flag.
                    if (m_liste_journaux == null || m_liste_journaux.Count <= 0)
                    {
                        await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", "Impossible de récupérer la liste des journaux.");
                        return;
                    }

                    // Keeps journals whose Jc_actif is null or anything other than "N", so
                    // journals with no flag count as active.
                    m_liste_journaux = m_liste_journaux.Where(x => x.Jc_actif == null || x.Jc_actif != "N").ToList();

                    // For an edited guide, header and lines come from m_guide, and its Gs_id
                    // overrides the id read from the query string.
                    if (m_guide != null)
                    {
                        m_titre = "MODIFICATION DU GUIDE DE SAISIE ( " + m_guide.Gs_id + " )";
                        m_id_guide = m_guide.Gs_id;
                        m_lib_guide = m_guide.Gs_libelle;
                        m_ordre_guide = m_guide.Gs_ordre;
                        m_lignes = m_guide.Liste_elem;

                        if (m_lignes != null && m_lignes.Count > 0)
                        {
                            // The journal is found from the first line's stored journal code. If
                            // no active journal has that code, m_journal_sel becomes null and
                            // VerifEntete will ask for one.
                            m_journal_sel = m_liste_journaux.Where(x => x.Jc_code == m_lignes[0].Eg_journal).FirstOrDefault();
                        }
                        
                    }
                    else
                    {
                        m_titre = "CREATION D'UN GUIDE DE SAISIE";
                        m_lignes = null;
                    }

                }
                catch (Exception ex)
                {
                    await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                }
            }
            finally
            {
                m_isLoading = false;
                StateHasChanged();
            }
        }

        private async Task AjouterLigne()
        {
            try
            {
                int num_ligne = 1;

                if (m_lignes == null)
                {
                    m_lignes = new List<ElemGuideSaisie>();
                }

                if (m_lignes.Count > 0)
                {
                    num_ligne = m_lignes.Select(x => x.Eg_num_ligne).Max() + 1;
                }

                if (await VerifLignes(false))
                {
                    num_ligne = m_lignes.Count > 0 ? m_lignes.Select(x => x.Eg_num_ligne).Max() + 1 : 1;
                    // A line is added only when the list is empty or its highest-numbered line has
                    // an account code, so repeated Enter presses cannot stack several lines that
                    // lack one.
                    if (m_lignes.Count == 0 || (m_lignes.Where(x => x.Eg_num_ligne == m_lignes.Select(a => a.Eg_num_ligne).Max()).First().Eg_cpt_code != null))
                    {
                        // The new line inherits the label, reference and amount values of the
                        // list's last element, so repeated fixed values need not be typed again.
                        ElemGuideSaisie elem_pre = m_lignes.LastOrDefault();

                        // m_journal_sel must be set here; DebuterSaisie and ValiderLibelle run
                        // VerifEntete before calling this method.
                        ElemGuideSaisie elem = new ElemGuideSaisie()
                        {
                            Eg_num_ligne = num_ligne,
                            Eg_guide = m_id_guide,
                            Eg_journal = m_journal_sel.Jc_code
                        };

                        if (num_ligne > 1 && elem_pre != null)
                        {
                            elem.Eg_lib_val = elem_pre.Eg_lib_val;
                            elem.Eg_ref_val = elem_pre.Eg_ref_val;
                            elem.Eg_mt_val = elem_pre.Eg_mt_val;
                        }

                        m_lignes.Add(elem);
                        // The grid is refreshed before editing so that the new row exists when
                        // SelectCellule targets the last index.
                        await m_grid.Refresh();
                        await SelectCellule(m_lignes.Count - 1, "Eg_cpt_code");
                    }
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Starts entry from the header: the first line is added only when the label and journal
        /// pass VerifEntete, which runs without messages and only moves focus.
        /// </summary>
        private async Task DebuterSaisie()
        {
            try
            {
                if (await VerifEntete(false))
                {
                    await AjouterLigne();
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des journaux", ex.ToString());
            }
            finally
            {
                StateHasChanged();
            }
        }
        /// <summary>
        /// Checks the label, then the journal, and stops at the first failure after focusing the
        /// faulty input. With afficher_erreur false it moves focus without showing a message.
        /// Example: "abc" fails because it has 3 characters, fewer than 5.
        /// </summary>
        private async Task<bool> VerifEntete(bool afficher_erreur = true)
        {
            string st_err = "";
            try
            {

                if (string.IsNullOrEmpty(m_lib_guide) || m_lib_guide.Trim().Length < 5)
                {
                    if (afficher_erreur)
                    {
                        st_err = "Vous devez entrer un libellé significatif d'au moins 5 lettres !";
                        await Services.ClassErreur.AfficheErreur(DialogService, "ERREURS DETECTEES" , st_err);
                    }
                    // Calls the JavaScript function focusAndSelectElementById through JS interop
                    // on the label input, whose id is "lib".
                    await JSRuntime.InvokeVoidAsync("focusAndSelectElementById", "lib");
                    return false;
                }

                if (m_journal_sel == null)
                {
                    if (afficher_erreur)
                    {
                        st_err = "Vous devez sélectionner un journal";
                        await Services.ClassErreur.AfficheErreur(DialogService, "ERREURS DETECTEES", st_err);
                    }
                    await combo_journal.FocusAsync();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", st_err + "\n" + ex.ToString());
                return false;
            }
        }

        private async Task<bool> VerifLignes(bool avantValidation)
        {
            string st_err = "";
            try
            {
                bool _err = false;
                bool res = false;
                string formule = "";
                string st = "";

                // Removals are collected first, because removing from m_lignes while enumerating
                // it would throw.
                List<ElemGuideSaisie> suppr = new List<ElemGuideSaisie>();

                foreach (var elem in m_lignes)
                {
                    if (elem.Eg_num_ligne > 1)
                    {
                        if (elem.Eg_num_ligne == m_lignes.Select(x => x.Eg_num_ligne).Max() &&
                            elem.Eg_cpt_code == null && elem.Eg_cpt_val == null && elem.Eg_cli_val == null && elem.Eg_lib_code == null &&
                            elem.Eg_lib_lig == null && elem.Eg_ref_code == null && elem.Eg_ref_lig == null &&
                            elem.Eg_mt_cod == null && elem.Eg_mt_regle == null && elem.Eg_deb_cred == null)
                        {
                            suppr.Add(elem);
                        }
                    }
                }

                foreach (var att in suppr)
                {
                    m_lignes.Remove(att);
                }

                // Refreshes the grid so that it drops any removed row.
                await m_grid.Refresh();

                if (_err)
                {
                    await MessageService.AfficherMessage("ERREURS DETECTEES", st_err);
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur lors de la vérif des montants", st_err + "\n" + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Order: a user must be logged in, at least one line must exist, the user must confirm,
        /// and then header and lines are checked before saving. F1 in KeyDownHandler also calls
        /// this method. On success the dialog closes, and DialogResult.Ok carries the saved guide
        /// to the caller.
        /// </summary>
        private async Task<bool> Enregistrer(bool valider = true)
        {
            try
            {
                if (UtilisateurService.GetUtilisateur() == null)
                {
                    Snackbar.Add($"Aucun utilisateur n'a été trouvé. Merci de vous connecter.", MudBlazor.Severity.Error);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }

                if (m_lignes == null || m_lignes.Count <= 0)
                {
                    Snackbar.Add($"Aucune ligne n'est à enregistrer", MudBlazor.Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }

                string st_encadr = $"Etes-vous sur de vouloir enregistrer ce guide de saisie ?";

                if (!await MessageService.PoserQuestionOuiNon("ENREGISTREMENT", st_encadr, "Oui", "Non"))
                {
                    Snackbar.Add($"Vous avez annulé l'enregistrement.", MudBlazor.Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return false;
                }

                if (!await VerifEntete(valider))
                {
                    return false;
                }

                if (!await VerifLignes(valider))
                {
                    return false;
                }

                // Builds the guide to save from the fields; Liste_elem refers to the m_lignes list
                // itself.
                m_guide = new GuideSaisie() 
                {
                    Gs_id = m_id_guide,
                    Gs_libelle = m_lib_guide,
                    Gs_ordre = m_ordre_guide,
                    Liste_elem = m_lignes
                };
               
                // Each save gets its own timed token, so FermerPage can still cancel it while it
                // is pending.
                m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                bool enr_resultat = await GuideSaisie.EnregistrerGuide(m_guide, DataService, DialogService, m_cancellationToken.Token);
                
                // When EnregistrerGuide reports failure, the dialog stays open with the lines as
                // entered.
                if (!enr_resultat)
                {
                    return false;
                }

                Snackbar.Add($"Guide de saisie enregistré avec succès !", MudBlazor.Severity.Success);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                MudDialog.Close(DialogResult.Ok<GuideSaisie>(m_guide));

                return true;
            }
            catch (Exception ex)
            {
                // On an exception, any transaction left open on DataService is rolled back before
                // the error is shown.
                if (DataService.m_currentTransaction != null)
                {
                    // Annuler la transaction en cours en cas d'erreur
                    DataService.RollbackTransaction();
                }
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Empties the lines and the journal choice while keeping the label and id. m_lignes must
        /// not be null here, otherwise Clear throws and the error is displayed.
        /// </summary>
        private async Task RazSaisie()
        {
            try
            {
                m_lignes.Clear();
                m_journal_sel = null;
                m_grid.Refresh();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Copies every field of the row saved by the grid onto the list element with the same
        /// Eg_num_ligne, so that m_lignes matches what was typed. First throws when no line has
        /// that number, and the error is then displayed.
        /// </summary>
        private async Task AssignerDataElementListe(ElemGuideSaisie data)
        {
            try
            {
                ElemGuideSaisie elem = m_lignes.Where(x => x.Eg_num_ligne == data.Eg_num_ligne).First();

                elem.Eg_guide = data.Eg_guide;
                elem.Eg_num_ligne = data.Eg_num_ligne;
                elem.Eg_journal = data.Eg_journal;
                elem.Eg_cpt_code = data.Eg_cpt_code;
                elem.Eg_cpt_val = data.Eg_cpt_val;
                elem.Eg_lib_code = data.Eg_lib_code;
                elem.Eg_lib_lig = data.Eg_lib_lig;
                elem.Eg_lib_val = data.Eg_lib_val;
                elem.Eg_ref_code = data.Eg_ref_code;
                elem.Eg_ref_lig = data.Eg_ref_lig;
                elem.Eg_ref_val = data.Eg_ref_val;
                elem.Eg_mt_cod = data.Eg_mt_cod;
                elem.Eg_mt_regle = data.Eg_mt_regle;
                elem.Eg_mt_val = data.Eg_mt_val;
                elem.Eg_deb_cred = data.Eg_deb_cred;
                elem.Eg_cli_val = data.Eg_cli_val;
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Handles one column of a row: blurs its input, validates code columns and, when
        /// enter_press is true, opens the next column. The order is: account code, then account
        /// value if V, client value, label code, label line, label value, reference code, reference
        /// line, reference value, amount code, amount rule, amount value, debit/credit, then a new
        /// line. After a failed check it reopens the same cell and returns false.
        /// </summary>
        private async Task<bool> TraiterColonneToucheEntree(ElemGuideSaisie item, int rowIndex, string nom_colonne_actuelle, bool enter_press = true)
        {
            try
            {
                m_traiter_colonne_en_cours = true;
                // Gérer le changement de colonne en fonction de la terminaison de la colonne actuelle
                if (nom_colonne_actuelle == "Eg_cpt_code")
                {
                    await DeselectCellule(rowIndex , nom_colonne_actuelle);
                    string sel_temp = item.Eg_cpt_code;
                    if (string.IsNullOrEmpty(sel_temp))
                    {
                        await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", "Vous devez obligatoirement renseigner le champ avec une des valeurs proposées.");
                        await SelectCellule(rowIndex, nom_colonne_actuelle); // Re-sélectionner la même cellule en cas d'erreur
                        return false;
                    }
                    // Only the single letters listed in the codes tooltip are accepted. Lower case
                    // is already turned into upper case by the input's binding.
                    if (sel_temp != "V" && sel_temp != "X" && sel_temp != "F" && sel_temp != "P" && sel_temp != "G" && sel_temp != "C" && sel_temp != "I" && sel_temp != "T")
                    {
                        await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", "La valeur renseignée est incorrecte. Vous devez obligatoirement renseigner le champ avec une des valeurs proposées.");
                        await SelectCellule(rowIndex, nom_colonne_actuelle); // Re-sélectionner la même cellule en cas d'erreur
                        return false;
                    }
                    if (enter_press)
                    {
                        if (sel_temp == "V")
                        {
                            await SelectCellule(rowIndex, "Eg_cpt_val");
                        }
                        else
                        {
                            await SelectCellule(rowIndex, "Eg_lib_code");
                        }
                    }
                }
                else if (nom_colonne_actuelle == "Eg_cpt_val")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    int? val_temp = item.Eg_cpt_val;

                    // Opens the chart of accounts picker, searching with the typed number and
                    // without forcing a selection. A chosen account writes its Pc_poste into the
                    // cell; closing the picker without a choice is accepted only when the cell
                    // already holds a value.
                    var result = await DialogService.ShowAsync<DialogPlanComptable2>("Sélection d'un plan comptable", new DialogParameters
                    {
                        { "m_searchString", val_temp.ToString() },
                        { "m_forcer_selection", false }
                    }, new DialogOptions { BackdropClick = false, CloseButton = false, MaxWidth = MaxWidth.Small });

                    PlanComptable res = await result.GetReturnValueAsync<PlanComptable>();
                    if (res != null)
                    {
                        // UpdateCellAsync writes through the grid, so the grid and its save events
                        // see the new account number.
                        await m_grid.UpdateCellAsync(rowIndex , nom_colonne_actuelle , res.Pc_poste);
                        if (enter_press)
                        {
                            await SelectCellule(rowIndex, "Eg_cli_val");
                        }
                    }
                    else
                    {
                        if (item.Eg_cpt_val == null)
                        {
                            await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", "Vous devez obligatoirement renseigner ce champ.");
                            await SelectCellule(rowIndex, nom_colonne_actuelle); // Re-sélectionner la même cellule en cas d'erreur
                            return false;
                        }
                    }
                }
                else if (nom_colonne_actuelle == "Eg_cli_val")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    if (enter_press)
                    {
                        await SelectCellule(rowIndex, "Eg_lib_code");
                    }
                }
                else if (nom_colonne_actuelle == "Eg_lib_code")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    string sel_temp = item.Eg_lib_code;
                    if (string.IsNullOrEmpty(sel_temp) || (sel_temp != "V" && sel_temp != "S"))
                    {
                        await Services.ClassErreur.AfficheErreur(DialogService , "Erreur", "Vous devez obligatoirement renseigner le champ avec V ou S.");
                        await SelectCellule(rowIndex, nom_colonne_actuelle); // Re-sélectionner la même cellule en cas d'erreur
                        return false;
                    }
                    if (enter_press)
                    {
                        // On row index 0 the line-reference column is skipped and the label value
                        // opens directly; CellSelectHandler likewise never opens Eg_lib_lig,
                        // Eg_ref_lig, Eg_mt_regle or Eg_cli_val on the first row.
                        if (rowIndex == 0)
                        {
                            await SelectCellule(rowIndex, "Eg_lib_val");
                        }
                        else
                        {
                            await SelectCellule(rowIndex, "Eg_lib_lig");
                        }
                    }
                }
                else if (nom_colonne_actuelle == "Eg_lib_lig")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    if (enter_press)
                    {
                        await SelectCellule(rowIndex, "Eg_lib_val");
                    }
                }
                else if (nom_colonne_actuelle == "Eg_lib_val")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    if (enter_press)
                    {
                        await SelectCellule(rowIndex, "Eg_ref_code");
                    }
                }
                else if (nom_colonne_actuelle == "Eg_ref_code")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    string sel_temp = item.Eg_ref_code;
                    if (string.IsNullOrEmpty(sel_temp) || (sel_temp != "V" && sel_temp != "S"))
                    {
                        await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", "Vous devez obligatoirement renseigner le champ avec V ou S.");
                        await SelectCellule(rowIndex, nom_colonne_actuelle); // Re-sélectionner la même cellule en cas d'erreur
                        return false;
                    }
                    if (enter_press)
                    {
                        // Same first-row rule as for the label: row 0 goes straight to the
                        // reference value.
                        if (rowIndex == 0)
                        {
                            await SelectCellule(rowIndex, "Eg_ref_val");
                        }
                        else
                        {
                            await SelectCellule(rowIndex, "Eg_ref_lig");
                        }
                    }
                }
                else if (nom_colonne_actuelle == "Eg_ref_lig")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    if (enter_press)
                    {
                        await SelectCellule(rowIndex, "Eg_ref_val");
                    }
                }
                else if (nom_colonne_actuelle == "Eg_ref_val")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    if (enter_press)
                    {
                        await SelectCellule(rowIndex, "Eg_mt_cod");
                    }
                }
                else if (nom_colonne_actuelle == "Eg_mt_cod")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    string sel_temp = item.Eg_mt_cod;
                    if (string.IsNullOrEmpty(sel_temp) || (sel_temp != "V" && sel_temp != "S"))
                    {
                        await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", "Vous devez obligatoirement renseigner le champ avec V ou S.");
                        await SelectCellule(rowIndex, nom_colonne_actuelle); // Re-sélectionner la même cellule en cas d'erreur
                        return false;
                    }
                    if (enter_press)
                    {
                        // Row 0 skips the amount rule and opens the amount value directly.
                        if (rowIndex == 0)
                        {
                            await SelectCellule(rowIndex, "Eg_mt_val");
                        }
                        else
                        {
                            await SelectCellule(rowIndex, "Eg_mt_regle");
                        }
                    }
                }
                else if (nom_colonne_actuelle == "Eg_mt_regle")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    if (enter_press)
                    {
                        await SelectCellule(rowIndex, "Eg_mt_val");
                    }
                }
                else if (nom_colonne_actuelle == "Eg_mt_val")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    if (enter_press)
                    {
                        await SelectCellule(rowIndex, "Eg_deb_cred");
                    }
                }
                else if (nom_colonne_actuelle == "Eg_deb_cred")
                {
                    await DeselectCellule(rowIndex, nom_colonne_actuelle);
                    if (enter_press)
                    {
                        // Enter on the last column adds a line, which AjouterLigne does only when
                        // the current last line has an account code.
                        await AjouterLigne();
                    }
                }
                return true;

            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return false;
            }
            finally
            {
                StateHasChanged();
            }
        }
       
        /// <summary>
        /// Deletes the grid's selected row after a yes/no confirmation, and a negative index
        /// cancels with a warning. The grid index is used as a position in m_lignes, so grid order
        /// and list order must match. The remaining lines keep their numbers and are not
        /// renumbered.
        /// </summary>
        private async void SupprimerEcritureSeletionnee()
        {
            try
            {
                int index_select = m_grid.SelectedRowIndex;
                if (index_select < 0 || index_select > m_lignes.Count)
                {
                    Snackbar.Add($"Suppression de l'écriture sélectionnée annulée. Aucun objet de type 'ElemGuideSaisie' n'a été trouvé.", MudBlazor.Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                ElemGuideSaisie elem = m_lignes[index_select];

                // Afficher le message de confirmation
                if (!await MessageService.PoserQuestionOuiNon("SUPPRESSION", $"Etes-vous sur de vouloir supprimer la ligne {elem.Eg_num_ligne} ?", "Oui", "Non"))
                {
                    Snackbar.Add("Vous avez annulé la suppression de l'écriture.", MudBlazor.Severity.Warning);
                    Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                m_lignes.Remove(elem);
                await m_grid.Refresh();

                Snackbar.Add("Suppression effectuée avec succès.", MudBlazor.Severity.Success);
                Snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Enter in the label input checks the header silently, blurs the label and adds the first
        /// line; any other key is ignored.
        /// </summary>
        private async void ValiderLibelle(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args)
        {
            try
            {
                if (args.Key != "Enter")
                {
                    return;
                }

                if (await VerifEntete(false))
                {
                    await JSRuntime.InvokeVoidAsync("blurElementById", "lib");
                    await AjouterLigne();
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Opens a grid cell for editing, then focuses and selects the text of its input through
        /// JS. The pauses let the grid render the edit template before the element is searched by
        /// id. Example: column "Eg_cpt_code" on the line numbered 3 gives the id "Eg_cpt_code_3".
        /// row_index must be a valid position in m_lignes, otherwise an error is displayed.
        /// </summary>
        private async Task SelectCellule(int row_index, string nom_colonne)
        {
            try
            {
                await Task.Delay(100);
                await m_grid.EditCellAsync(row_index, nom_colonne);
                await Task.Delay(200);
                this.StateHasChanged();
                await Task.Delay(100);
                // The edit templates build their ids from the column name and Eg_num_ligne, so
                // this id uses the Eg_num_ligne of the line at that row index.
                string id = $"{nom_colonne}_{m_lignes[row_index].Eg_num_ligne}";
                await JSRuntime.InvokeVoidAsync("focusAndSelectElementById", id);
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Blurs the edit input of a cell, then pauses briefly before the caller goes on to
        /// validate or move.
        /// </summary>
        private async Task DeselectCellule(int row_index, string nom_colonne)
        {
            try
            {
                // Uses the same id rule as SelectCellule, based on the Eg_num_ligne of the line
                // at that row index.
                string id = $"{nom_colonne}_{m_lignes[row_index].Eg_num_ligne}";
                await JSRuntime.InvokeVoidAsync("blurElementById", id);
                await Task.Delay(100);
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Stores the journal picked in the combo and re-renders so the header shows the new
        /// choice.
        /// </summary>
        private async void OnComboBox_Journ_ValueSelect(SelectEventArgs<JournalComptable> args)
        {
            try
            {
                m_journal_sel = args.ItemData;
                this.StateHasChanged();
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Keydown handler of the edit inputs, which receives the line and its column name; it does
        /// nothing unless the grid is editing. Enter sets click_enter for the whole call, finds the
        /// row index from Eg_num_ligne and processes the column with navigation. F1 saves the
        /// guide. The finally block always clears click_enter.
        /// </summary>
        public async void KeyDownHandler(Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args, ElemGuideSaisie elem, string nom_colonne_actuelle)
        {
            try
            {
                if (!m_grid.IsEdit)
                {
                    return;
                }

                if (args.Key == "Enter")
                {
                    click_enter = true;

                    if (string.IsNullOrEmpty(nom_colonne_actuelle))
                    {
                        return;
                    }

                    int rowIndex = await m_grid.GetRowIndexByPrimaryKey(elem.Eg_num_ligne);
                    await TraiterColonneToucheEntree(elem, rowIndex, nom_colonne_actuelle);
                }
                else if (args.Key == "F1")
                {
                    await Enregistrer();
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                click_enter = false;
            }
        }

        /// <summary>
        /// Copies the grid's saved row into m_lignes; the shared guard stops it from running while
        /// CellDeselectingHandler is active.
        /// </summary>
        private async Task CellSavedHandler(Syncfusion.Blazor.Grids.CellSavedArgs<ElemGuideSaisie> args)
        {
            try
            {
                if (m_selection_en_cours)
                {
                    return;
                }
                m_selection_en_cours = true;
                this.m_colonne_en_cours_edition = args.ColumnName;
                await AssignerDataElementListe(args.Data);
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                m_selection_en_cours = false;
            }
        }

        /// <summary>
        /// Validates the column being left without moving to another cell. The guard is set before
        /// the click_enter test, so an Enter already handled by KeyDownHandler still clears the
        /// guard in the finally block.
        /// </summary>
        public async void CellDeselectingHandler(CellDeselectEventArgs<ElemGuideSaisie> args)
        {
            try
            {
                if (m_selection_en_cours)
                {
                    return;
                }
                m_selection_en_cours = true;

                if (click_enter)
                {
                    return; // Ne pas traiter à nouveau la colonne si la touche Entrée a déjà été traitée
                }

                // Maps the line number to its current row index, because args.Data holds the line,
                // not its position.
                int rowIndex = await m_grid.GetRowIndexByPrimaryKeyAsync(args.Data.Eg_num_ligne);
                int cellIndex = args.CellIndex;

                // Récupérer les noms des colonnes à partir de la grille
                var columns = await m_grid.GetColumnsAsync();

                // Vérifier que cellIndex est dans les limites de la liste columnNames
                if (cellIndex >= 0 && cellIndex < columns.Count)
                {
                    // Uses the name of the column at the cell index being left.
                    await TraiterColonneToucheEntree(args.Data, rowIndex, columns[cellIndex].Field , false);
                }
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                m_selection_en_cours = false;
            }

        }

        /// <summary>
        /// Opens the cell the user clicked for editing, taking the first selected cell for the row
        /// and column index. On row 0 the four columns that refer to other lines or the client are
        /// left closed. When no cell is selected, selectedCells[0] throws and the error is
        /// displayed.
        /// </summary>
        public async Task CellSelectHandler(CellSelectEventArgs<ElemGuideSaisie> args)
        {
            try
            {
                // le focus peut passer sur la cellule cliquee par l'utilisateur
                var selectedCells = await m_grid.GetSelectedRowCellIndexesAsync();
                int CurrentEditRowIndex = selectedCells[0].Item1;
                int CurrentEditCellIndex = selectedCells[0].Item2;
                var columnNames = await m_grid.GetColumnFieldNamesAsync();
                // The cell index is turned into a field name, because SelectCellule builds the
                // input id from the column field.
                string nom_col = columnNames[CurrentEditCellIndex];

                if (CurrentEditRowIndex == 0)
                {
                    if (nom_col == "Eg_cli_val" || nom_col == "Eg_lib_lig" || nom_col == "Eg_ref_lig" || nom_col == "Eg_mt_regle")
                    {
                        return;
                    }
                }
                await SelectCellule(CurrentEditRowIndex, nom_col);
            }
            catch (Exception ex)
            {
                await Services.ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
    }
}
