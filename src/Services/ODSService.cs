/*
 * Turns the first sheet of an OpenDocument spreadsheet into a DataTable whose first row supplies
 * the column names. LireStreamOds buffers the stream, opens it as a zip archive and parses its
 * content.xml. For each table row, LireLigne expands repeated cells and gets each value from
 * LireValeur, which prefers the typed office value over the displayed text. LireRepetition gives
 * the repeat counts for both rows and cells. Rows are gathered as string lists first, so the
 * widest row can set the column count before the table is built.
 */
using System.Data;
using System.IO.Compression;
using System.Xml;

namespace BraleZo.Siteweb.Services
{
    /// <summary>
    /// Reads OpenDocument spreadsheets (.ods) into a DataTable, as ExcelService does for .xls/.xlsx.
    /// </summary>
    public class ODSService
    {
        private const string m_ns_table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
        private const string m_ns_office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
        private const string m_ns_text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

        /// <summary>
        /// Permet de lire la première feuille d'un fichier ODS : la première ligne donne les noms des colonnes,
        /// les cellules sont lues en texte. Null quand le fichier n'a pas de feuille.
        /// </summary>
        public async Task<DataTable> LireStreamOds(Stream stream)
        {
            try
            {
                // The caller's stream is read once from its current position; the archive then
                // reads the buffered copy from position 0.
                using var memoryStream = new MemoryStream();
                await stream.CopyToAsync(memoryStream);
                memoryStream.Position = 0;

                using var archive = new ZipArchive(memoryStream, ZipArchiveMode.Read);
                ZipArchiveEntry contenu = archive.GetEntry("content.xml") ?? throw new Exception("content.xml absent du fichier ODS.");
                var document = new XmlDocument();
                using (Stream flux = contenu.Open())
                {
                    document.Load(flux);
                }
                var espaces = new XmlNamespaceManager(document.NameTable);
                espaces.AddNamespace("table", m_ns_table);
                // The first table element in document order is the first sheet; later sheets are
                // ignored.
                XmlNode feuille = document.SelectSingleNode("//table:table", espaces);
                if (feuille == null)
                {
                    return null;
                }

                List<List<string>> lignes = new();
                // Empty rows are only kept when a row with values follows: the trailing repeated
                // empty rows that pad the sheet are dropped.
                int lignesVidesEnAttente = 0;
                foreach (XmlElement ligne in feuille.SelectNodes(".//table:table-row", espaces))
                {
                    List<string> cellules = LireLigne(ligne);
                    int repetitions = LireRepetition(ligne, "number-rows-repeated");
                    if (cellules.Count == 0)
                    {
                        // Example: row A, three empty rows, row B, then an empty row repeated 1000
                        // times yields A, three empty lists, then B.
                        lignesVidesEnAttente += repetitions;
                        continue;
                    }
                    for (; lignesVidesEnAttente > 0; lignesVidesEnAttente--)
                    {
                        lignes.Add(new List<string>());
                    }
                    for (int i = 0; i < repetitions; i++)
                    {
                        // The same list instance is added once per repetition, so repeated rows
                        // share one cell list.
                        lignes.Add(cellules);
                    }
                }

                var dataTable = new DataTable(feuille.Attributes?["name", m_ns_table]?.Value);
                if (lignes.Count == 0)
                {
                    return dataTable;
                }
                // Rows differ in length once trailing empties are trimmed, so the widest row sets
                // the column count.
                int nbColonnes = lignes.Max(l => l.Count);
                for (int c = 0; c < nbColonnes; c++)
                {
                    // Example: headers ["Nom", "", "Nom"] give columns Nom, Column1 and Nom_2; the
                    // suffix is appended again while the name still clashes.
                    string nom = c < lignes[0].Count && !string.IsNullOrEmpty(lignes[0][c]) ? lignes[0][c] : "Column" + c;
                    while (dataTable.Columns.Contains(nom)) nom += "_" + c;
                    dataTable.Columns.Add(nom, typeof(object));
                }
                foreach (List<string> cellules in lignes.Skip(1))
                {
                    // The header row is skipped. Cells past a row's end and null cells become
                    // DBNull; all other values stay strings.
                    dataTable.Rows.Add(Enumerable.Range(0, nbColonnes).Select(c => c < cellules.Count && cellules[c] != null ? (object)cellules[c] : DBNull.Value).ToArray());
                }
                return dataTable;
            }
            catch (Exception ex)
            {
                // Any failure, a missing content.xml included, is rethrown as a plain Exception
                // whose message holds the inner exception's full text.
                throw new Exception("Erreur lors de la lecture du fichier ODS : " + ex.ToString());
            }
        }

        /// <summary>
        /// Cellules d'une ligne, les cellules répétées dépliées ; les cellules vides de fin sont retirées.
        /// </summary>
        private static List<string> LireLigne(XmlElement ligne)
        {
            List<string> cellules = new();
            foreach (XmlNode noeud in ligne.ChildNodes)
            {
                if (noeud is not XmlElement cellule || cellule.NamespaceURI != m_ns_table ||
                    (cellule.LocalName != "table-cell" && cellule.LocalName != "covered-table-cell"))
                {
                    continue;
                }
                string valeur = LireValeur(cellule);
                int repetitions = LireRepetition(cellule, "number-columns-repeated");
                for (int i = 0; i < repetitions; i++)
                {
                    cellules.Add(valeur);
                }
            }
            // Trailing empty cells are removed after expansion, often one cell repeated out to the
            // sheet edge. A row of only empty cells becomes an empty list, which the caller counts
            // as an empty row.
            while (cellules.Count > 0 && string.IsNullOrEmpty(cellules[^1]))
            {
                cellules.RemoveAt(cellules.Count - 1);
            }
            return cellules;
        }

        /// <summary>
        /// Valeur d'une cellule : la valeur numérique ou la date si la cellule en a une, sinon son texte.
        /// </summary>
        private static string LireValeur(XmlElement cellule)
        {
            string type = cellule.GetAttribute("value-type", m_ns_office);
            // Numeric kinds return office:value, the stored number rather than its display, so a
            // cell shown as 50 % gives 0.5. Boolean, time and other types fall through to the
            // paragraph text.
            string valeur = type switch
            {
                "float" or "percentage" or "currency" => cellule.GetAttribute("value", m_ns_office),
                "date" => cellule.GetAttribute("date-value", m_ns_office),
                _ => null
            };
            if (!string.IsNullOrEmpty(valeur))
            {
                return valeur;
            }
            var paragraphes = cellule.ChildNodes.OfType<XmlElement>().Where(e => e.NamespaceURI == m_ns_text && e.LocalName == "p");
            // Several text:p paragraphs are joined with newlines; a cell without text gives null,
            // not an empty string.
            string texte = string.Join("\n", paragraphes.Select(p => p.InnerText));
            return texte.Length == 0 ? null : texte;
        }

        private static int LireRepetition(XmlElement element, string attribut)
        {
            // A missing, non-numeric, zero or negative attribute counts as one occurrence.
            return int.TryParse(element.GetAttribute(attribut, m_ns_table), out int n) && n > 0 ? n : 1;
        }
    }
}
