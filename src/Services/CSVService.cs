using BraleZo.Siteweb.Classe.Divers;
using ExcelDataReader;
using MudBlazor;
using System.Data;
using System.Text;

namespace BraleZo.Siteweb.Services
{
	/// <summary>
	/// Writes typed lists to CSV files for download, and reads uploaded CSV files into a DataTable.
	/// </summary>
	public class CSVService
	{
		private readonly IFileDownloadService m_fileDownloadService;
		private readonly IDialogService m_dialogService;

		public CSVService(IFileDownloadService fileDownloadService, IDialogService dialogService)
		{
			m_fileDownloadService = fileDownloadService;
			m_dialogService = dialogService;
		}

		/// <summary>
		/// Throws on a null or empty list. With columns, only properties whose names are keys are
		/// written, under each Entete. Without them, every public property is written under its
		/// name. The separator is always ';' and null values become empty fields.
		/// </summary>
		public async Task<string> ExportToCsvAsync<T>(IEnumerable<T>? liste_donnees, string nom_fichier, Dictionary<string, ColonneExcel>? columns = null )
		{
			try
			{
				if (liste_donnees == null || !liste_donnees.Any())
				{
					throw new Exception("Erreur lors de l'exportation vers un fichier CSV. La liste des données ne peut pas être vide.");
				}

				var properties = typeof(T).GetProperties();
				var use_columns = columns == null || !columns.Any() ? properties : properties.Where(p => columns.ContainsKey(p.Name)).ToArray();

				// Écrire l'en-tête en fonction du mode (avec ou sans colonnes spécifiées)
				var csv_content_columns = new StringBuilder();
				if (columns != null && columns.Any())
				{
					// Mode avec colonnes spécifiées : utiliser les titres personnalisés
					csv_content_columns.AppendLine(string.Join(";", use_columns.Select(p => columns[p.Name].Entete)));
				}
				else
				{
					// Mode toutes les colonnes : utiliser les noms des propriétés
					csv_content_columns.AppendLine(string.Join(";", use_columns.Select(p => p.Name)));
				}

				// Écrire les lignes de données
				foreach (var item in liste_donnees)
				{
					var values = use_columns.Select(p =>
					{
						var value = p.GetValue(item, null);

						// Formatage des dates au format dd/mm/yyyy
						if (value is DateTime dateTimeValue)
						{
							// Only day, month and year are kept; the time of day is dropped.
							return dateTimeValue.ToString("dd/MM/yyyy");
						}
					
						return value?.ToString() ?? string.Empty;
					});
					csv_content_columns.AppendLine(string.Join(";", values));
				}

				// Contenu CSV généré
				string csvContent = csv_content_columns.ToString();

				// Transmettre le fichier CSV via le service de téléchargement
				await m_fileDownloadService.TelechargerFichierCsv(nom_fichier, csvContent);

				// Retourner le contenu CSV
				return csvContent;

			}
			catch (Exception ex)
			{
				// Every failure, including the empty-list check, becomes a plain Exception
				// carrying the full text of the original.
				throw new Exception(ex.ToString());
			}
		}

		/// <summary>
		/// Same rules as ExportToCsvAsync, but headers are the dictionary values and the caller
		/// chooses the separator.
		/// </summary>
		public async Task<string> ExportToCsvAsyncSeparateur<T>(IEnumerable<T>? liste_donnees, string nom_fichier, Dictionary<string, string>? columns = null, string separateur = ";")
		{
			try
			{
				if (liste_donnees == null || !liste_donnees.Any())
				{
					throw new Exception("Erreur lors de l'exportation vers un fichier CSV. La liste des données ne peut pas être vide.");
				}

				var properties = typeof(T).GetProperties();
				var use_columns = columns == null || !columns.Any() ? properties : properties.Where(p => columns.ContainsKey(p.Name)).ToArray();

				// Écrire l'en-tête en fonction du mode (avec ou sans colonnes spécifiées)
				var csv_content_columns = new StringBuilder();
				if (columns != null && columns.Any())
				{
					// Mode avec colonnes spécifiées : utiliser les titres personnalisés
					csv_content_columns.AppendLine(string.Join(separateur, use_columns.Select(p => columns[p.Name])));
				}
				else
				{
					// Mode toutes les colonnes : utiliser les noms des propriétés
					csv_content_columns.AppendLine(string.Join(separateur, use_columns.Select(p => p.Name)));
				}

				// Écrire les lignes de données
				foreach (var item in liste_donnees)
				{
					var values = use_columns.Select(p =>
					{
						var value = p.GetValue(item, null);

						// Formatage des dates au format dd/mm/yyyy
						if (value is DateTime dateTimeValue)
						{
							return dateTimeValue.ToString("dd/MM/yyyy");
						}

						return value?.ToString() ?? string.Empty;
					});
					csv_content_columns.AppendLine(string.Join(separateur, values));
				}

				// Contenu CSV généré
				string csvContent = csv_content_columns.ToString();

				// Transmettre le fichier CSV via le service de téléchargement
				await m_fileDownloadService.TelechargerFichierCsv(nom_fichier, csvContent);

				// Retourner le contenu CSV
				return csvContent;

			}
			catch (Exception ex)
			{
				throw new Exception(ex.ToString());
			}
		}

		public async Task<DataTable?> LireFichierCsv(string cheminFichier)
		{
			try
			{
				var extension = Path.GetExtension(cheminFichier);
				// The comparison is case-sensitive, so ".CSV" is rejected.
				if (extension != ".csv")
				{
					throw new Exception("Le fichier doit impérativement être au format CSV.");
				}

				using (var stream = File.Open(cheminFichier, FileMode.Open, FileAccess.Read))
				{
					DataTable? data = await LireStreamECsv(stream);
					return data;
				}
			}
			catch (Exception ex)
			{
				throw new Exception(ex.ToString());
			}
		}


		/// <summary>
		/// The whole stream is buffered in memory from its current position. The caller's stream is
		/// not disposed here.
		/// </summary>
		public async Task<DataTable?> LireStreamECsv(Stream stream)
		{
			try
			{
				using (var memoryStream = new MemoryStream())
				{
					// The reader gets a seekable copy starting at position zero, whatever the
					// source stream supports.
					await stream.CopyToAsync(memoryStream);
					memoryStream.Position = 0;

					// .NET 8 lacks legacy code pages by default, and the reader may need them to
					// decode the file.
					Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

					// The separator is detected among ';', tab, '|' and '#'.
					using (var reader = ExcelReaderFactory.CreateCsvReader(memoryStream, new ExcelReaderConfiguration()
					{
						AutodetectSeparators = new[] { ';', '\t', '|', '#', }
					})) // Utilisez ExcelReaderFactory.CreateCsvReader pour les fichiers CSV
					{
						// Cells are read without column type inference, and the first row gives
						// the column names.
						var result = reader.AsDataSet(new ExcelDataSetConfiguration()
						{
							UseColumnDataType = false,
							ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
							{
								UseHeaderRow = true // Utilisez la première ligne comme en-tête
							}
						});
						if (result.Tables.Count > 0)
						{
							return result.Tables[0]; // Retourne la première table du fichier CSV
						}
					}
				}
				// Null when the reader produces no table.
				return null;
			}
			catch (Exception ex)
			{
				throw new Exception($"Erreur lors de la lecture du fichier csv : {ex.ToString()}");
			}
		}
	}
}
