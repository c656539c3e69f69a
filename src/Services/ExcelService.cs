using ClosedXML.Excel;
using ExcelDataReader;
using System.Data;
using System.Linq;
using System.Net.Http;

namespace BraleZo.Siteweb.Services
{
    /// <summary>
    /// Exports lists to .xlsx (also triggering the browser download) and reads .xls/.xlsx content
    /// into a DataTable.
    /// </summary>
    public class ExcelService
    {
        #region Déclaration des variables
        private readonly IFileDownloadService m_fileDownloadService;
        private readonly MudBlazor.IDialogService m_dialogService;
        #endregion

        // Constructeur
        public ExcelService(IFileDownloadService fileDownloadService, MudBlazor.IDialogService dialogService)
        {
            m_fileDownloadService = fileDownloadService;
            m_dialogService = dialogService;
        }

        /// <summary>
        /// Permet d'exporter une liste vers un fichier EXCEL. Les propriétés dans la classe doivent portés le nom des champs dans la liste (REQUETE et classe doivent porter le même nom).
        /// </summary>
        public async Task<byte[]> ExportToExcelAsync<T>(IEnumerable<T> liste_donnees, string nom_fichier, Dictionary<string, ColonneExcel> colonnes_a_afficher = null)
        {
            try
            {
                // La liste des données ne doit pas être vide
                if (liste_donnees == null || !liste_donnees.Any())
                {
                    // An empty list is refused rather than producing a sheet with headers only.
                    throw new Exception("Erreur lors de l'exportation vers un fichier Excel. La liste des données ne peut pas être vide.");
                }

                // Créer un workbook et pour ajouter une feuille
                var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("Données");

                // Définit des métadonnées pour le fichier Excel (pour que Excel ne signale pas d'erreur à l'ouverture du fichier)
                workbook.Properties.Author = "BraleZo";
                // nom_fichier is used both as the document title and as the download name.
                workbook.Properties.Title = nom_fichier;

                // Colonnes
                Dictionary<string, ColonneExcel> liste_colonnes = colonnes_a_afficher ?? new Dictionary<string, ColonneExcel>();

                // En-têtes
                List<string> cle_colonnes = liste_colonnes.Keys.ToList();
                // Column order follows the dictionary's enumeration order. With no dictionary, the
                // sheet has no columns and every data row stays empty.
                for (int col = 0; col < cle_colonnes.Count; col++)
                {
                    string nom_entete = liste_colonnes[cle_colonnes[col]].Entete;
                    float largeur = liste_colonnes[cle_colonnes[col]].Largeur;
                    if (largeur == 0)
                    {
                        // Width 0 means unset; for example, Largeur = 0 gives a 30-unit column,
                        // and Largeur = 12 is kept.
                        largeur = 30;
                    }

                    var cell = worksheet.Cell(1, col + 1); // Première ligne : en-têtes
                    cell.Value = nom_entete;
                    worksheet.Column(col + 1).Width = largeur;
                }

                // Données
                int ligne = 2; // Ligne pour les données
                // Data starts on row 2 under the headers; e.g. 3 items fill rows 2 to 4.
                foreach (var row in liste_donnees)
                {
                    for (int col = 0; col < cle_colonnes.Count; col++)
                    {
                        // Récupérer la valeur de la propriété liée à la clé de la colonne
                        var propriete = typeof(T).GetProperty(cle_colonnes[col]);

                        // A key with no public property of that name on T leaves its column blank
                        // instead of failing.
                        if (propriete != null)
                        {
                            var valeur = propriete.GetValue(row);

                            // Vérifier si la valeur est une date, si oui, la formater
                            if (valeur is DateTime dateValue)
                            {
                                // Dates are written as text, e.g. 5 March 2024 becomes
                                // "05/03/2024", so Excel does not treat them as dates.
                                worksheet.Cell(ligne, col + 1).Value = dateValue.ToString("dd/MM/yyyy");
                            }
                            else
                            {
                                // Every other value, numbers included, is also stored as text;
                                // null gives an empty cell.
                                worksheet.Cell(ligne, col + 1).Value = valeur?.ToString();
                            }
                        }
                    }
                    ligne++;
                }

                // Sauvegarde du fichier Excel dans un stream
                using (var memoryStream = new MemoryStream())
                {
                    workbook.SaveAs(memoryStream);
                    byte[] bytes_fichier_excel = memoryStream.ToArray();
                    // The browser download runs before the bytes are returned, so a failed
                    // download throws and the caller gets no bytes.
                    await m_fileDownloadService.TelechargerFichierExcel(nom_fichier, bytes_fichier_excel);

                    return bytes_fichier_excel;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Permet de lire un fichier Excel avec plusieurs feuilles.
        /// </summary>
        public async Task<DataTable> LireFichierExcel(string cheminFichier)
        {
            try
            {
                // Si vous utilisez un fichier .xls, il faudra ajouter le package NuGet CodePagesEncodingProvider, c'est pour l'encoding vers UTF-8
                if (Path.GetExtension(cheminFichier) != ".xls" && Path.GetExtension(cheminFichier) != ".xlsx")
                {
                    // The check is case-sensitive: "data.XLSX" is rejected.
                    throw new Exception("Le fichier doit impérativement être au format .xls ou .xlsx.");
                }

                using var stream = System.IO.File.Open(cheminFichier, FileMode.Open, FileAccess.Read);
                DataTable current_table = await LireStreamExcel(stream);

                return current_table;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Permet de lire un fichier Excel avec plusieurs feuilles.
        /// </summary>
        public async Task<DataTable> LireStreamExcel(Stream stream)
        {
            try
            {
                // Convert the Excel file to DataTable
                using (var memoryStream = new MemoryStream())
                {
                    // The input is copied into memory first so the reader gets a seekable stream
                    // whatever the source.
                    await stream.CopyToAsync(memoryStream);
                    memoryStream.Position = 0;

                    // The reader needs the code-page encodings for older .xls files; registering
                    // the provider again on each call is harmless.
                    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                    using var reader = ExcelReaderFactory.CreateReader(memoryStream, new ExcelReaderConfiguration()
                    {
                        AutodetectSeparators = new char[] { ';', '\t', '|', '#' }
                    });

                    // With UseHeaderRow, row 1 supplies the column names and is not returned as
                    // data.
                    var dataSet = reader.AsDataSet(new ExcelDataSetConfiguration()
                    {
                        UseColumnDataType = false, // Ignorer le type de données de la colonne
                        ConfigureDataTable = (tableReader) => new ExcelDataTableConfiguration()
                        {
                            UseHeaderRow = true, // Utiliser la première ligne comme en-tête
                        }
                    });

                    if (dataSet.Tables.Count > 0)
                    {
                        // Only the first sheet is returned; other sheets are read but dropped.
                        return dataSet.Tables[0];
                    }
                }
                // Null means the file contained no sheet.
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception("Erreur lors de la lecture du fichier Excel : " + ex.ToString());
            }
        }
    }

    public class ColonneExcel
    {
        #region Déclaration des variables
        public string Entete { get; set; }
        public float Largeur { get; set; }
        #endregion
    }
}
