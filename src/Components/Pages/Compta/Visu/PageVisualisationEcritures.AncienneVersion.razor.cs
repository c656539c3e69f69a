/*
 * Partial code of a Blazor page that keeps a list of tabs of accounting entries and the actions
 * run on them. Tabs are created, selected by index and closed here, and each one is disposed when
 * it is closed or when the page is disposed. Row clicks build a per-tab selection, and a double
 * click or an account change first deep-copies the tab's entries, then opens the account modal.
 * Exports check the tab's date range, show a waiting dialog and hand base64 content to the
 * JavaScript function saveAsFile. A last method switches every tab between two stored date ranges.
 */
using BraleZo.Siteweb.Classe.Compta;
using static BraleZo.Siteweb.Classe.Divers.Societe;
using MudBlazor;
using System.Text;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BraleZo.Siteweb.Components.Pages.Compta.Visu
{
    public partial class PageVisualisationEcritures
    {
        /// <summary>
        /// Position of the active tab in m_UserTabs, set to the new tab's position on each add.
        /// </summary>
        private int m_UserIndex = 0;
        /// <summary>
        /// Tabs owned by the page: each one is disposed when it is closed or when the page itself
        /// is disposed.
        /// </summary>
        List<Tab_EcrituresComptables> m_UserTabs = [];

        /// <summary>
        /// Detaches the navigation handler first, then disposes every tab and empties the list so
        /// no disposed tab stays reachable.
        /// </summary>
        public void Dispose()
        {
            m_NavigationManager.LocationChanged -= HandleLocationChanged;

            foreach (var tab in m_UserTabs)
            {
                tab.Dispose();
            }
            m_UserTabs.Clear();
        }

        void AddTabCallback()
        {
            // Saves a null global filter value before the new tab is created.
            PageVisualisationEcrituresTabVisu.Sauvegarder_filterGlobalValue(null);
            AddNewTab();
        }

        void AddNewTab()
        {
            // The tab is initialised and given the page's starting account selection before it
            // joins the list.
            Tab_EcrituresComptables userTab = new();

            userTab.InitialiserEcrituresComptables();
            userTab.m_Select_Compte_Comptable_Depart = Select_Compte_Comptable_Depart;

            m_UserTabs.Add(userTab);
            // IndexOf after Add gives the last position, so with two tabs already open the new one
            // becomes index 2 and is selected.
            m_UserIndex = m_UserTabs.IndexOf(userTab);

            StateHasChanged();
        }

        void CloseTabCallback(MudTabPanel panel)
        {
            // The panel's Tag carries the tab; when it is not a Tab_EcrituresComptables nothing is
            // disposed or removed.
            var userTab = panel.Tag as Tab_EcrituresComptables;

            if (userTab != null)
            {
                userTab.Dispose();
                m_UserTabs.Remove(userTab);
                StateHasChanged();
            }
        }

        void HandleLocationChanged(object? sender, LocationChangedEventArgs e)
        {
        }

        async Task ModifCompteEcriture(EcritureComptable ecriture, Tab_EcrituresComptables tab)
        {
            // Nothing is copied or opened when the date check on the entry fails.
            if (!verif_date_avec_vérouillages(ecriture.Ec_date_ecr, false))
            {
                return;
            }

            PageVisualisationEcrituresTabVisu.Sauvegarder_filterGlobalValue(null);
            // Each entry is cloned, so edits made in the modal do not alter this snapshot of the
            // state before the change.
            tab.m_Ecritures_Comptable_Avant_Modif = tab.m_Ecritures_Comptable.Select(e => (EcritureComptable)e.Clone()).ToList();
            await ModalCompte(ecriture, 0);
        }

        async Task DoubleClick(MouseEventArgs args, EcritureComptable? ecriture, Tab_EcrituresComptables tab)
        {
            // detecte un double clik en cours pour balayer le clik en cours
            if (m_SelectedItemSurDoubleClick.Ec_no != 0)
            {
                m_SelectedItemSurDoubleClick = new();
                await Task.Yield();
                return;
            }

            // si pas d'écritures comptable faire rien
            if (ecriture == null)
            {
                return;
            }

            // permet d'indiquer l'item en cours tant que le modal est affiché
            m_SelectedItemSurDoubleClick = ecriture;
            PageVisualisationEcrituresTabVisu.Sauvegarder_filterGlobalValue(null);
            // Same snapshot as in ModifCompteEcriture, taken before the modal opens.
            tab.m_Ecritures_Comptable_Avant_Modif = tab.m_Ecritures_Comptable.Select(e => (EcritureComptable)e.Clone()).ToList();
            await ModalCompte(ecriture, 0);
            // Resets the marker once the modal has returned, so the next double click is handled
            // normally.
            m_SelectedItemSurDoubleClick = new();
            await Task.Yield();
        }


        async Task GestionClickEvent(DataGridRowClickEventArgs<EcritureComptable> args, Tab_EcrituresComptables tab)
        {
            // With Ctrl held, the row toggles in the selection: clicking A, then Ctrl+B, then
            // Ctrl+A leaves only B selected.
            if (args.MouseEventArgs.CtrlKey)
            {
                if (tab.m_SelectedEcritures_Comptable.Contains(args.Item))
                {
                    tab.m_SelectedEcritures_Comptable.Remove(args.Item);
                    return;
                }

                tab.m_SelectedEcritures_Comptable.Add(args.Item);
                return;
            }

            // A plain click replaces the whole selection with the clicked row.
            tab.m_SelectedEcritures_Comptable.Clear();
            tab.m_SelectedEcritures_Comptable.Add(args.Item);
            await Task.Yield();
        }

        async Task ExportVersExcel(Tab_EcrituresComptables tab)
        {
            // An end date before the start date stops the export after a warning, before any
            // dialog or file is produced.
            if (tab.m_EndDate < tab.m_StartDate)
            {
                (string, IDialogReference) retourDial = await ShowMessageBox.Show(
                    DialogServiceMudBlazor,
                    m_IconService,
                    "Attention",
                    "La date de fin doit être supérieur ou égale à la date de départ !",
                    TypeBoutonFooterMessageBox.OK,
                    TypeImageMessageBox.Attention);

                return;
            }

            (string message, IDialogReference dialogReference) retour = await ShowDialogAnnimation.Show(DialogServiceMudBlazor, $"Exportation en cours ...");

            MemoryStream ms = new();
            int nb_ligne_exportees = 0;
            
            // The workbook is written into the memory stream from m_Ecritures_Comptable_Excel, and
            // the count of exported rows comes back through the ref argument.
            ServiceEcritureComptable.Excel_Export_Generique(
                ms,
                tab.m_Ecritures_Comptable_Excel,
                ref nb_ligne_exportees,
                true,
                true,
                false,
                true,
                true,
                true,
                true,
                true,
                true,
                true,
                true,
                true,
                true,
                true
            );

            // The bytes are copied out before the stream is closed.
            byte[] bytes = ms.ToArray();

            ms.Close();

            // The file name carries the current year, month and day, then the hour and minute,
            // separated by underscores.
            var retour2 = await m_jsRuntime.InvokeAsync<object>(
                "saveAsFile",
                $"Exportation_écritures_{DateTime.Now:yyyyMMdd_HH_mm}.xlsx",
                Convert.ToBase64String(bytes)
                );

            // The waiting dialog closes only after the browser call has returned.
            retour.dialogReference.Close();
        }

        async Task ExportVersCSV(Tab_EcrituresComptables tab)
        {

            if (tab.m_EndDate < tab.m_StartDate)
            {
                (string, IDialogReference) retourDial = await ShowMessageBox.Show(
                    DialogServiceMudBlazor,
                    m_IconService,
                    "Attention",
                    "La date de fin doit être supérieur ou égale à la date de départ !",
                    TypeBoutonFooterMessageBox.OK,
                    TypeImageMessageBox.Attention);

                return;
            }

            (string message, IDialogReference dialogReference) retour = await ShowDialogAnnimation.Show(DialogServiceMudBlazor, $"Exportation en cours ...");
            
            // One line per entry, fields ended by semicolons, lines ended by CRLF, and the whole
            // text encoded as UTF-8 at the end.
            var texte = new StringBuilder();

            //longueur du souschamp SIRET
            byte longueur = BraleZo.Siteweb.Parametre.PageParametrage.ClientEdiParam.siret_ppl;
            
            foreach (EcritureComptable itemEcriture in tab.m_Ecritures_Comptable_Excel)
            {
                // The user's date format is used for every date column.
                texte.Append(itemEcriture.Ec_date_ecr.ToString(PageAccueil.m_FormatDateOfUser));
                texte.Append(";");
                texte.Append(itemEcriture.Ec_journal);
                texte.Append(";");
                texte.Append(itemEcriture.Cpt_compte);
                texte.Append(";");
                texte.Append(itemEcriture.Ec_libelle);
                texte.Append(";");
                texte.Append(itemEcriture.Ec_ref);
                texte.Append(";");
                texte.Append(itemEcriture.TypeDetailToString(null));
                texte.Append(";");
                texte.Append(itemEcriture.Ec_lettrage);
                texte.Append(";");
                // The amount goes to the debit column when Ec_deb_cred is "D" and to the credit
                // column when it is "C"; any other value leaves both columns empty.
                texte.Append(itemEcriture.Ec_deb_cred == "D" ? (itemEcriture.Ec_montant).ToString() : "");
                texte.Append(";");
                texte.Append(itemEcriture.Ec_deb_cred == "C" ? (itemEcriture.Ec_montant).ToString() : "");
                texte.Append(";");
                texte.Append(itemEcriture.Ec_date_ecr.ToString(PageAccueil.m_FormatDateOfUser));
                texte.Append(";");
                // An entry without a lettering date gets an empty field.
                texte.Append(itemEcriture.Ec_date_let == null ? "" : itemEcriture.Ec_date_let?.ToString(PageAccueil.m_FormatDateOfUser));
                texte.Append(";");
                texte.Append(itemEcriture.m_salarie == null ? "" : itemEcriture.m_salarie.Sl_code);
                texte.Append(";");
                // The SIRET column is written only when siret_export is set, so the column count
                // depends on the parameters.
                if (BraleZo.Siteweb.Parametre.PageParametrage.ClientEdiParam.siret_export)
                {
                    // With siret_d 2, siret_ppl 14 and siret_aj 0, Extrait is called with 3 and 14
                    // on the address, and the result goes through Espace.
                    texte.Append(Espace(Extrait(itemEcriture.E_adresse ?? "", 1 + BraleZo.Siteweb.Parametre.PageParametrage.ClientEdiParam.siret_d, longueur - BraleZo.Siteweb.Parametre.PageParametrage.ClientEdiParam.siret_aj)));
                    texte.Append(";");
                }
                if (BraleZo.Siteweb.Parametre.PageParametrage.ClientEdiParam.noms_export)
                {
                    (string? nomCourt, string? nom) = Siteweb.Data.DAO.Compta.ServiceEcranDetailEcritureComptable.SqlControleExisteTableCourte(itemEcriture.E_no);

                    texte.Append(Espace(Extrait(nomCourt ?? "", 1, 17)));
                    texte.Append(";");
                }

                texte.Append("\r\n");
            }

            // Unlike the Excel export, the file name uses today's date in the user's format.
            await m_jsRuntime.InvokeVoidAsync("saveAsFile", $"Visualisation_ecritures_{DateTime.Today.ToString(PageAccueil.m_FormatDateOfUser)}.csv", Convert.ToBase64String(Encoding.UTF8.GetBytes(texte.ToString())));

            (string message, IDialogReference dialogReference) retour2 = await ShowDialogAnnimation.Show(DialogServiceMudBlazor, $"{texte.Length} caractères exportés.");

            // Keeps the count visible for 1.5 seconds before both dialogs are closed, the count
            // dialog first.
            await Task.Delay(1500);

            retour2.dialogReference.Close();

            retour.dialogReference.Close();
        }

        private async Task ExportVersPDF(Tab_EcrituresComptables tab)
        {
            if (tab.m_EndDate < tab.m_StartDate)
            {
                (string, IDialogReference) retourDial = await ShowMessageBox.Show(
                    DialogServiceMudBlazor,
                    m_IconService,
                    "Attention",
                    "La date de fin doit être supérieur ou égale à la date de départ !",
                    TypeBoutonFooterMessageBox.OK,
                    TypeImageMessageBox.Attention);

                return;
            }

            (string message, IDialogReference dialogReference) retour = await ShowDialogAnnimation.Show(DialogServiceMudBlazor, $"Exportation en cours ...");

            // The PDF is built from m_Ecritures_Comptable, not from the Excel list, and the end
            // date is passed before the start date.
            byte[] fileBytes = ServiceEcritureComptable.GenerateEditionsEcrituresPdf(tab.m_Ecritures_Comptable, tab.m_EndDate, tab.m_StartDate);
            await m_jsRuntime.InvokeVoidAsync("saveAsFile", $"Visualisation_ecritures_{DateTime.Now:yyyyMMdd_HH_mm}.pdf", Convert.ToBase64String(fileBytes));

            retour.dialogReference.Close();
        }

        void AfficherDatesSaisie()
        {
            // The flag is read before it is flipped: true applies the "avec colonnes" bounds,
            // false the "sans colonnes" bounds.
            if (m_cacher_colonnes)
            {
                foreach (Tab_EcrituresComptables tab in m_UserTabs)
                {
                    tab.m_DateMinSelect = tab.m_DateMinSelectAvecColonnes;
                    tab.m_DateMaxSelec = tab.m_DateMaxSelecAvecColonnes;
                    // These casts require both selected bounds to have values; a null bound throws
                    // here.
                    tab.m_StartDate = (DateTime)tab.m_DateMinSelect;
                    tab.m_EndDate = (DateTime)tab.m_DateMaxSelec;
                }
            }
            else
            {
                foreach (Tab_EcrituresComptables tab in m_UserTabs)
                {
                    tab.m_DateMinSelect = tab.m_DateMinSelectSansColonnes;
                    tab.m_DateMaxSelec = tab.m_DateMaxSelecSansColonnes;
                    tab.m_StartDate = (DateTime)tab.m_DateMinSelect;
                    tab.m_EndDate = (DateTime)tab.m_DateMaxSelec;
                }
            }

            // Flipped only after every tab has been updated, so the next call applies the other
            // pair of bounds.
            m_cacher_colonnes = !m_cacher_colonnes;
        }
    }
}
