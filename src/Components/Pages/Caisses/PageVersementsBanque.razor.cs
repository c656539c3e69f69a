/*
 * Page component that loads cash movement lines for a start and end date into a Syncfusion grid.
 * It narrows the grid with a search box and exports it to Excel or PDF. Initialization sets a
 * seven-day period. The first render sizes the grid, registers JS key events and focuses the start
 * picker. Enter on the start picker moves to the end picker, and Enter there fetches lines into
 * m_lignes_mvts, which the grid shows through m_lignes_mvts_affichees. Navigating away or
 * disposing runs FermerPage, which cancels the pending fetch and unregisters the JS key events.
 * Most handlers show their exception through ClassErreur instead of rethrowing it.
 */
using BraleZo.Siteweb.Classe.Caisses;
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Helper;
using BraleZo.Siteweb.Services;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using MudBlazor;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using System.Globalization;
using System.Security.Cryptography;

namespace BraleZo.Siteweb.Components.Pages.Caisses
{
    public partial class PageVersementsBanque : ComponentBase, IDisposable
    {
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
        [Inject] private IDataService DataService { get; set; }
        [Inject] private IThemeService ThemeService { get; set; }
        [Inject] private AuthService AuthService { get; set; }
        [Inject] private UtilisateurService UtilisateurService { get; set; }
        [Inject] private ParametresService ParametresService { get; set; }
        [Inject] private IUtilService UtilService { get; set; }
        [Inject] private IDialogService DialogService { get; set; }
        [Inject] private Blazored.LocalStorage.ILocalStorageService LocalStorage { get; set; }
        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private BraleZo.Siteweb.Providers.CustomAuthenticationStateProvider CustomAuthenticationStateProvider { get; set; }
        [Inject] private AuthenticationStateProvider AuthenticationStateProvider { get; set; }
        [Inject] private SfDialogService DialogSfService { get; set; }

        // Paramètres de page
        private List<LigneMvtCaisse> m_lignes_mvts = [];
        /// <summary>
        /// Holds what the grid shows. Right after a fetch it is the same list object as
        /// m_lignes_mvts, and a search replaces it with a new filtered list.
        /// </summary>
        private List<LigneMvtCaisse> m_lignes_mvts_affichees = [];
        private LigneMvtCaisse m_EcrSel;

        /// <summary>
        /// Used as the grid export file name, the PDF export header text and the title line of the
        /// iTextSharp PDF.
        /// </summary>
        private string m_titre = "Versements en banque";
        private bool m_showCloseIcon = false;

        // param de recherche
        private DateTime m_Debut = DateTime.Today;
        public SfDatePicker<DateTime> dt_debut;
        private DateTime m_Fin = DateTime.Today;
        public SfDatePicker<DateTime> dt_fin;
        /// <summary>
        /// Current search text, already lowercased and trimmed by OnInput_Searchbar. TrierListe
        /// compares it against each line.
        /// </summary>
        private string m_recherche{ get; set; }

        private SfGrid<LigneMvtCaisse> m_grid_ecritures { get; set; }
        /// <summary>
        /// Last key name reported from JavaScript through OnKeyDown.
        /// </summary>
        public string pressedKey { get; set; }
        private bool m_flag_select_cell = false;
        /// <summary>
        /// Shared between RecupererMvtsPeriode, which creates it for each fetch, and FermerPage,
        /// which cancels and disposes it.
        /// </summary>
        private CancellationTokenSource? m_cancellationToken;
        private readonly object _lock = new();


        private bool m_isloading = false;
        /// <summary>
        /// Every assignment re-renders the component, so the loading state shows at once, even in
        /// the middle of an async method.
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

        private SfTextBox m_search_textBox{ get; set; }
        private CancellationTokenSource? m_searchBar_CancellationTokenSource;
        private bool m_selection_en_cours = false;

        /// <summary>
        /// Reference handed to the JS key handler so script can call OnKeyDown. Each
        /// InitKeyboardEvents call replaces it with a new reference.
        /// </summary>
        private DotNetObjectReference<PageVersementsBanque>? m_dotNetHelper;
        private bool isSelecting;

        // Chargement de la page

        protected override async Task OnInitializedAsync()
        {
            try
            {
                await base.OnInitializedAsync();
                // Navigation away from the page runs FermerPage through OnLocationChanged, the
                // same cleanup Dispose runs.
                NavigationManager.LocationChanged += OnLocationChanged;
                // Not awaited, because ChargerPage is async void. It only sets the default period.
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
                // Runs only once, because the grid and date pickers have to be rendered before JS
                // interop and FocusAsync can reach them.
                if (firstRender)
                {
                    await ResizeGrid();
                    await InitKeyboardEvents();
                    await Task.Delay(500);
                    // Focus is requested 500 ms after key registration, and it starts the keyboard
                    // flow: start date, Enter, end date, Enter, fetch.
                    await dt_debut.FocusAsync();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            try
            {
                // FermerPage may also run from Dispose. Removing the handler a second time does
                // nothing, and the nulled token source makes the second pass skip cancellation.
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
                        // Cancel on a source that was already disposed throws
                        // ObjectDisposedException, which the catch below swallows so disposal and
                        // nulling still happen.
                        if (!m_cancellationToken.IsCancellationRequested && !m_cancellationToken.Token.IsCancellationRequested)
                        {
                            m_cancellationToken.Cancel();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Le CancellationTokenSource a déjà été libéré, on ignore.
                    }

                    m_cancellationToken.Dispose();
                    // Set to null so a later FermerPage call, for example Dispose after
                    // navigation, does not dispose the same source again.
                    m_cancellationToken = null;
                }


                await DisableKeyboardEvents(); // 🛑 Supprime les events JS à la fermeture

            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la fermeture de page", ex.ToString());
            }
        }


        private async void ChargerPage()
        {
            m_isLoading = true;
            try
            {
                // Default period covers the last seven days: the end is today and the start is
                // today minus 7 days.
                m_Fin = DateTime.Today;
                m_Debut = DateTime.Today.AddDays(-7);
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

        private async Task Raz()
        {
            try
            {
                // When both fields reference the same list after a fetch, the two Clear calls
                // empty one list.
                m_lignes_mvts.Clear();
                m_lignes_mvts_affichees.Clear();
                await m_grid_ecritures.Refresh();
                await CalculerSoldes();
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur ", ex.ToString());
            }
            finally
            {
                // Runs in finally, so key events are registered again even when clearing or
                // refreshing fails.
                await InitKeyboardEvents();
            }
        }


        private async Task RecupererMvtsPeriode()
        {
            m_isLoading = true;
            try
            {
                // A new source is created for each fetch. Storing it lets FermerPage cancel the
                // request if the page closes before it completes.
                m_cancellationToken = new CancellationTokenSource();
                // The request is cancelled automatically after Constantes.m_timeOut_requete
                // seconds. Cancellation or any other failure ends in the error dialog below.
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                m_lignes_mvts = await Classe.Caisses.LigneMvtCaisse.RecupererVersementsBanque(m_Debut, m_Fin, DataService, DialogService, m_cancellationToken.Token);

                // Shares the reference, so the full result is shown unfiltered. Any current search
                // text is not applied again until the next search input.
                m_lignes_mvts_affichees = m_lignes_mvts;

                await m_grid_ecritures.Refresh();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur lors de la récupération des mouvements de caisse", ex.ToString());
            }
            finally
            {
                m_isLoading = false;
                StateHasChanged();
            }
        }

        private async Task CalculerSoldes()
        {
            try
            {
            }
            finally
            {
                StateHasChanged();
            }
        }

        private async void OnInput_Searchbar(InputEventArgs args)
        {
            try
            {
                // Cancels the previous keystroke's source before replacing it, so only the newest
                // one is left uncancelled.
                m_searchBar_CancellationTokenSource?.Cancel();
                m_searchBar_CancellationTokenSource = new CancellationTokenSource();

                var searchText = args.Value?.ToString().ToLower().Trim();

                // Filtering runs when the box is cleared or holds at least three characters. With
                // "ab" the previous filter stays, and "abc" filters again.
                if (string.IsNullOrWhiteSpace(searchText) || searchText.Length > 2)
                {
                    m_recherche = searchText;
                    await TrierListe();
                }

                // Returns focus to the search box without blocking this handler.
                // UpdateGridSelectionAsync goes back to the renderer through InvokeAsync before
                // touching the component.
                _ = Task.Run(async () =>
                {
                    await UpdateGridSelectionAsync();
                });
            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task TrierListe()
        {
            try
            {
                // With nothing loaded the method returns early, but the finally block still
                // re-renders.
                if (m_lignes_mvts == null || m_lignes_mvts.Count <= 0) return;

                // 🔹 Appliquer le filtre de recherche
                IEnumerable<LigneMvtCaisse> lignes_triees = m_lignes_mvts;
                // An empty search keeps every loaded line, so clearing the box restores the full
                // list.
                if (m_recherche.Trim().Length > 0)
                {
                    // Caisse number and date are matched as typed, without lowercasing. The other
                    // text fields are matched in lowercase, so the search ignores case for them.
                    lignes_triees = lignes_triees.Where(x =>
                                    x.Mc_caisse.ToString().Contains(m_recherche.Trim()) ||
                                    x.Mc_date_mvt.ToShortDateString().Contains(m_recherche.Trim()) ||
                                    (x.Lib_imput_cpt.ToString().ToLower().Contains(m_recherche.Trim().ToLower())) ||
                                    x.Lib_code.ToString().ToLower().Contains(m_recherche.Trim().ToLower()) ||
                                    x.Mc_ref.ToString().ToLower().Contains(m_recherche.Trim().ToLower()) ||
                                    x.Mc_libelle.ToString().ToLower().Contains(m_recherche.Trim().ToLower()) ||
                                    x.Mc_montant.ToString().ToLower().Contains(m_recherche.Trim().ToLower().Replace(".", ",")));
                }

                // A new list is built here, so after a search the displayed list is no longer the
                // same object as m_lignes_mvts.
                m_lignes_mvts_affichees = lignes_triees.ToList(); // Mise à jour de la liste affichée

                await m_grid_ecritures.Refresh(); // 🔹 Rafraîchir la grille avec la nouvelle liste
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
            finally
            {
                StateHasChanged(); // 🔹 Forcer l'affichage mis à jour
            }
        }



        //redonne le focus à la zone de recherche après la recherche
        private async Task UpdateGridSelectionAsync()
        {
            try
            {
                // InvokeAsync is needed because this runs from Task.Run, outside the component's
                // synchronization context.
                await InvokeAsync(async () =>
                {
                    await m_search_textBox.FocusAsync();
                });
            }
            catch (TaskCanceledException) { } // On ignore cette erreur explicitement
        }


        private async Task ResizeGrid()
        {
            try
            {
                // Calls a page-level JS function by name to fit the grid container to the
                // available height.
                await JSRuntime.InvokeVoidAsync("adjustGridContainerHeight");
                StateHasChanged();
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }


        private async Task ExportVersExcel()
        {
            try
            {
                // Define export properties.
                ExcelExportProperties ExportProperties = new ExcelExportProperties
                {
                    FileName = m_titre + ".xlsx",
                    ExportType = Syncfusion.Blazor.Grids.ExportType.CurrentPage,
                    ExcelDetailRowMode = Syncfusion.Blazor.Grids.ExcelDetailRowMode.Expand
                };

                // Exports the grid to excel format. 
                await m_grid_ecritures.ExportToExcelAsync(ExportProperties);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }


        private async Task ExportVersPDF()
        {
            try
            {
                // Define the header separately
                List<PdfHeaderFooterContent> headerContents = new List<PdfHeaderFooterContent>
                {
                    new PdfHeaderFooterContent
                    {
                        // Title text drawn 60 points from the left at the top of the header band.
                        // IsRepeatHeader below repeats it on every page.
                        Type = ContentType.Text,
                        Value = m_titre,
                        Position = new PdfPosition { X = 60, Y = 0 },
                        Style = new PdfContentStyle
                        {
                            TextBrushColor = "#000000",
                            FontSize = 14
                        }
                    }
                };

                // Define PDF export properties
                var exportProperties = new PdfExportProperties
                {
                    PageOrientation = Syncfusion.Blazor.Grids.PageOrientation.Landscape,
                    FileName = m_titre + ".pdf",
                    Header = new PdfHeader
                    {
                        FromTop = 0,
                        Height = 30,
                        Contents = headerContents
                    },
                    IsRepeatHeader = true,
                    AllowHorizontalOverflow = true

                };

                await m_grid_ecritures.ExportToPdfAsync(exportProperties);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        /// <summary>
        /// Builds an A4 PDF table of EcritureComptable rows in memory with iTextSharp, starts a
        /// download of it, and returns its bytes. It returns null after showing an error.
        /// </summary>
        public async Task<byte[]?> GenerateTableau_PDFAsync(string nom_fichier, List<EcritureComptable> donnees)
        {
            try
            {

                using (MemoryStream ms = new MemoryStream())
                {
                    // A4 page with 10-point left and right margins and 20-point top and bottom
                    // margins.
                    Document doc = new Document(PageSize.A4, 10f, 10f, 20f, 20f);
                    PdfWriter writer = PdfWriter.GetInstance(doc, ms);
                    // Page events for the document are handled by PdfEventHelper from here on.
                    writer.PageEvent = new PdfEventHelper(); // Ajout de l'événement pour gérer les pages

                    doc.Open();

                    // Ajouter les informations d'en-tête

                    // Création d'un objet Phrase pour stocker les titres et les noms de fichier
                    Phrase phrase = new Phrase();

                    // Ajouter le titre de la feuille
                    string titre = m_titre;
                    phrase.Add(new Chunk(titre, PDFService.m_font_bold));

                    // Ajouter un retour à la ligne
                    phrase.Add(new Chunk(Environment.NewLine));

                    // Ajouter le nom de la société
                    Societe? soc = Societe.Societe_en_cours;
                    if (soc != null)
                    {
                        phrase.Add(new Chunk(soc.Soc_Nom_Courant + " ( " + soc.Soc_raison_sociale + " ) ", PDFService.m_font_bold));
                    }

                    // Ajouter un retour à la ligne
                    phrase.Add(new Chunk(Environment.NewLine));

                    // Créer une table avec 3 colonnes pour l'en-tête (titres + infos)
                    PdfPTable headerTable = new PdfPTable(3)
                    {
                        SpacingAfter = 10f // Ajouter un espace après l'en-tête
                    };
                    // Header table spans the page width inside the margins. The 70/15/15 split
                    // matters little because the single cell spans all three columns.
                    headerTable.TotalWidth = doc.PageSize.Width - doc.LeftMargin - doc.RightMargin;
                    headerTable.SetWidths([70f, 15f, 15f]);

                    PdfPCell headerCell = new PdfPCell(phrase)
                    {
                        Border = 0, // Pas de bordure
                        HorizontalAlignment = Element.ALIGN_CENTER, // Alignement au centre
                        Colspan = 3 // Elle prend toute la largeur de la table
                    };
                    headerTable.AddCell(headerCell);

                    doc.Add(headerTable);


                    var dateTexte = "Edité le " + DateTime.Today.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
                    Paragraph dateParagraph = new Paragraph(dateTexte, PDFService.m_font_normal)
                    {
                        Alignment = Element.ALIGN_LEFT
                    };
                    doc.Add(dateParagraph);


                    //TABLE DES DONNEE

                    // Ajouter les entêtes des colonnes
                    Dictionary<string, string> attributs = new Dictionary<string, string>
                    {
                        { "Ec_poste", "Poste" },
                        { "Pc_intitule", "Intitulé" },
                        { "Ec_date_ecr", "Date" },
                        { "Ec_libelle", "Libellé" },
                        { "Ec_ref", "Référence" },
                        { "Ec_montant_debit", "Débit" },
                        { "Ec_montant_credit", "Credit" },
                        { "Ec_lettrage", "LL" }
                    };

                    // Ajouter les colonnes de données
                    PdfPTable table = new PdfPTable(attributs.Count)
                    {
                        WidthPercentage = 100, // Largeur par défaut en %
                        SpacingBefore = 10f, // Ajouter un espace avant le tableau
                        SpacingAfter = 10f
                    };
                    // Eight widths for eight columns. SetWidths needs exactly one width per
                    // column, so a column added to attributs needs a width added here too.
                    float[] widths = { 12f, 30f, 12f, 30f, 12f, 20f, 20f, 5f };
                    table.SetWidths(widths);

                    // Ajouter les cellules d'en-tête
                    for (int i = 0; i < attributs.Count; i++)
                    {
                        KeyValuePair<string, string> attribut = attributs.ElementAt(i);

                        PdfPCell cell = new PdfPCell(new Phrase(attribut.Value, PDFService.m_font_normal))
                        {
                            HorizontalAlignment = Element.ALIGN_CENTER, // Aligné au centre
                            VerticalAlignment = Element.ALIGN_MIDDLE, // Centré verticalement
                        };

                        table.AddCell(cell);
                    }

                    // Ajouter les cellules des données
                    foreach (var ligne in donnees)
                    {
                        foreach (var attribut in attributs)
                        {
                            // Récupérer la valeur de l'attribut de la ligne
                            string value = typeof(EcritureComptable).GetProperty(attribut.Key)?.GetValue(ligne, null)?.ToString() ?? "";

                            // 0, 1 and 2 are iTextSharp's left, center and right alignment values,
                            // the same as Element.ALIGN_LEFT, ALIGN_CENTER and ALIGN_RIGHT.
                            int alignment = 0; // Aligner à gauche par défaut

                            switch (attribut.Key.Trim())
                            {
                                case "Ec_poste":
                                case "Ec_lettrage":
                                    alignment = 1; // Aligner au centre
                                    break;
                                case "Ec_montant_debit":
                                    alignment = 2; // Aligner à droite
                                    // Amounts use the "N" format of the current culture with two
                                    // decimals, so 1234.5 prints as 1 234,50 under French
                                    // settings. A null amount leaves the cell blank.
                                    value = (ligne.Ec_montant_debit != null) ? ligne.Ec_montant_debit.Value.ToString("N", CultureInfo.CurrentCulture) : "";
                                    break;
                                case "Ec_montant_credit":
                                    alignment = 2; // Aligner à droite
                                    value = (ligne.Ec_montant_credit != null) ? ligne.Ec_montant_credit.Value.ToString("N", CultureInfo.CurrentCulture) : "";
                                    break;
                                case "Ec_date_ecr":
                                    alignment = 1; // Aligner au centre
                                    value = ligne.Ec_date_ecr.ToShortDateString();
                                    break;
                            }

                            float borderWidth = 0.4f;
                            float cellHeight = 20f;
                            // Text height is the font size plus four border widths, 1.6 points.
                            // Padding is added only when this exceeds the 20-point cell, so a font
                            // of 22 gives 23.6 and 1.8 points above and below.
                            float textHeight = PDFService.m_font_normal.Size + (borderWidth * 4);
                            float verticalAlign = 0f;
                            if (cellHeight < textHeight)
                            {
                                verticalAlign = (textHeight - cellHeight) / 2;
                            }

                            PdfPCell cell = new PdfPCell(new Phrase(value, PDFService.m_font_normal))
                            {
                                BorderWidth = borderWidth,
                                BorderColor = BaseColor.Black,
                                HorizontalAlignment = alignment,
                                VerticalAlignment = Element.ALIGN_MIDDLE, // Centré verticalement

                                PaddingTop = verticalAlign, // Ajuster le padding
                                PaddingBottom = verticalAlign, // Ajuster le padding
                                FixedHeight = cellHeight // Fixer une hauteur de cellule pour éviter les problèmes
                            };
                            table.AddCell(cell);
                        }
                    }

                    // Ajouter la table au document
                    doc.Add(table);

                    // Close writes the end of the PDF, so ToArray is called after it to capture
                    // the complete document.
                    doc.Close();
                    byte[] bytes_fichier_pdf = ms.ToArray();

                    // Download starts before the bytes are returned, so callers receive a file the
                    // user already got.
                    await PDFService.m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                    return bytes_fichier_pdf;
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
                return null;
            }
        }


        private async void RowBound(RowDataBoundEventArgs<LigneMvtCaisse> args)
        {
        }

        private async void CustomizeCell(QueryCellInfoEventArgs<LigneMvtCaisse> args)
        {
        }

        // Gestion des touches pour les SfDatePicker

        public async void DateDebutKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                // Enter on the start date moves focus to the end date picker without fetching.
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

        public async void DateFinKeyPressed(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                    await dt_fin.FocusOutAsync();
                    // Enter on the end date is the only shown trigger for fetching the period.
                    await RecupererMvtsPeriode();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        private async Task DateValueChangeHandler(Syncfusion.Blazor.Calendars.ChangedEventArgs<DateTime> args)
        {
        }

        private async void DateTimeFocusHandler(Syncfusion.Blazor.Calendars.FocusEventArgs args, string id)
        {
            try
            {
                // Calls the page script to select the focused picker's content by element id, so
                // typing replaces the date.
                await JSRuntime.InvokeVoidAsync("selectElement", id);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }





        // Gestion des évènements dans le grid

        public async void KeyDownHandler(KeyboardEventArgs args, EcritureComptable ecr, string nom_colonne_actuelle) { }

        public async void CellSelectHandler(Syncfusion.Blazor.Grids.CellSelectEventArgs<LigneMvtCaisse> args)
        {
            try
            {
                // A cell already being edited is left as it is, so selecting inside the editor
                // does not restart editing.
                if (m_grid_ecritures.IsEdit)
                {
                    return;
                }

                // 🔹 Obtenir l'index de la ligne et de la cellule actuellement sélectionnées
                var selectedCells = await m_grid_ecritures.GetSelectedRowCellIndexes();
                // Only the first selected cell is used. An empty selection throws here, and the
                // exception ends in the error dialog.
                var CurrentEditRowIndex = selectedCells[0].Item1;
                var CurrentEditCellIndex = selectedCells[0].Item2;

                // 🔹 Récupérer le nom du champ à partir de l’index de la colonne
                var columnFieldNames = await m_grid_ecritures.GetColumnFieldNames();
                // Grid column index converts to the field name that EditCell expects.
                var nom_colonne = columnFieldNames[CurrentEditCellIndex];

                // 🔹 Activer l'édition pour cette cellule
                await m_grid_ecritures.EditCell(CurrentEditRowIndex, nom_colonne);
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }



        public async Task GridOnKeyup(KeyboardEventArgs args)
        {
            try
            {
                if (args.Key == "Enter")
                {
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async Task GridOnKeyDown(KeyboardEventArgs args)
        {
            try
            {
                if (args.Code == "Enter") { }
                else if (args.Key == "F1") { }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        public async Task GridOnKeyPress(KeyboardEventArgs args)
        {
            try
            {
                if (args.Code == "Enter") { }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }

        // Méthode pour initialiser les événements clavier avec JS Interop
        private async Task InitKeyboardEvents()
        {
            // Registers this component with the page script under the "page" scope so script key
            // events reach the JSInvokable OnKeyDown.
            m_dotNetHelper = DotNetObjectReference.Create(this);
            await JSRuntime.InvokeVoidAsync("registerKeyEvents", m_dotNetHelper, "page");
        }

        private async Task DisableKeyboardEvents() // 🛑 Désactive les events JS avant de fermer la page
        {
            try
            {
                if (m_dotNetHelper != null)
                {
                    // Script handlers are removed before the reference is disposed, so script does
                    // not call into a released .NET object.
                    await JSRuntime.InvokeVoidAsync("unregisterKeyEvents");
                    m_dotNetHelper.Dispose();
                }
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }


        /// <summary>
        /// Called from JavaScript by this name through the reference created in InitKeyboardEvents.
        /// It only records the key, without re-rendering.
        /// </summary>
        [JSInvokable("OnKeyDown")]
        public async void OnKeyDown(string key)
        {
            try
            {
                pressedKey = key; // Stocke la touche pressée dans la variable
            }
            catch (Exception ex)
            {
                await ClassErreur.AfficheErreur(DialogService, "Erreur", ex.ToString());
            }
        }
    }
}
