/*
 * Builds two kinds of A4 PDF reports from a list of EcritureData rows: an account ledger and a
 * journal listing. The totals come from a Tab_EcrituresComptables or Tab_Journal object. Each
 * method writes into a MemoryStream through an iTextSharp Document and PdfWriter. It adds a
 * centred header with today's date and the current company, then a caption line, then one table
 * whose columns come from an ordered key/label dictionary. Cell values are read by reflection from
 * the EcritureData property named by each key, and the finished bytes go to the download service
 * and back to the caller.
 */
using BraleZo.Siteweb.Classe.Compta;
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Helper;
using iTextSharp.text;
using iTextSharp.text.pdf;
using MudBlazor;
using System.Globalization;
using System.Reflection;

namespace BraleZo.Siteweb.Services;

/// <summary>
/// Holds the injected services and the layout settings that both report methods share; no report
/// data is kept between calls.
/// </summary>
public class PDFService
{
    public readonly IFileDownloadService m_fileDownloadService;
    public readonly IDialogService m_dialogService;
    /// <summary>
    /// Margins are in PDF points (1/72 inch) and are passed to the Document constructor in left,
    /// right, top, bottom order.
    /// </summary>
    public const float m_marge_left = 10f;
    public const float m_marge_top = 20f;
    public const float m_marge_right = 10f;
    public const float m_marge_bottom = 20f;
    /// <summary>
    /// Text size in points, used by all four fonts below.
    /// </summary>
    public const float m_font_normal_size = 8f;
    /// <summary>
    /// These are built-in Helvetica fonts. The normal font is used for titles and data cells. The
    /// bold font is used for the date header and for every balance and total row.
    /// </summary>
    public Font m_font_normal = FontFactory.GetFont("Helvetica", m_font_normal_size);
    public Font m_font_bold = FontFactory.GetFont("Helvetica-Bold", m_font_normal_size);
    public Font m_font_italic = FontFactory.GetFont("Helvetica-Oblique", m_font_normal_size);
    public Font m_font_bold_italic = FontFactory.GetFont("Helvetica-BoldOblique", m_font_normal_size);

    public PDFService (IFileDownloadService fileDownloadService, IDialogService dialogService)
    {
        m_fileDownloadService = fileDownloadService;
        m_dialogService = dialogService;
    }

    #region Tableur

    /// <summary>
    /// Renders the ledger of one account: header, account caption, column titles, an optional
    /// opening-balance row, one row per entry with an optional running debit balance, a
    /// closing-balance row and a lettered-totals row. tab.m_StartDate must have a value, and
    /// tab.m_EndDate must too for the closing row. Otherwise the dereference or cast throws, and
    /// the error surfaces as the rethrown Exception.
    /// </summary>
    public async Task<byte[]> GenerateTableau_EcrituresComptable_PDFAsync(string nom_fichier, List<EcritureData> donnees, Tab_EcrituresComptables tab, bool afficher_solde = false)
    {
        try
        {
            var deb_courant = tab.m_debit_courant;
            var cred_courant = tab.m_credit_courant;
            // The opening balance is debit minus credit. For example, m_deb_prec 500 and
            // m_cred_prec 200 give 300, printed with the DB suffix.
            var solde_prec = tab.m_deb_prec - tab.m_cred_prec;
            // pour les solde progressif
            var solde_progress = solde_prec;
            // Reading .Value here makes a null m_StartDate fail before any PDF work starts.
            DateTime veille = tab.m_StartDate!.Value.AddDays(-1);


            using (var memoryStream = new MemoryStream())
            {
                //Création du document
                Document doc = new Document(PageSize.A4, m_marge_left, m_marge_right, m_marge_top, m_marge_bottom);

                // Crée un PdfWriter qui écrit dans le MemoryStream
                PdfWriter writer = PdfWriter.GetInstance(doc, memoryStream);
                // Assigner le gestionnaire d'événements pour les en-têtes et pieds de page
                writer.PageEvent = new PdfEventHelper();

                // Ouvre le document
                doc.Open();

                // Date du jour au format jj/mm/yyyy
                string date_entete = DateTime.Now.ToShortDateString();

                // When no company is current, the header holds only the date.
                var soc = Societe.Societe_en_cours;
                if (soc is not null)
                    date_entete += "     " + soc.Soc_Nom_Courant + " ( " + soc.Soc_raison_sociale + " ) ";

                // This two-column borderless table only centres the header. The single cell spans
                // both columns, and HorizontalAlignment 1 is iText's centre value.
                PdfPTable date_ligne = new PdfPTable(2)
                {
                    SpacingAfter = 10.0f,
                    TotalWidth = doc.PageSize.Width - doc.LeftMargin - doc.RightMargin
                };
                date_ligne.SetWidths(new float[] { 80f, 20f });
                PdfPCell c = new PdfPCell(new Phrase(date_entete, this.m_font_bold));
                c.Border = 0;
                c.HorizontalAlignment = 1;
                c.Colspan = 2;
                PdfPCell cell_date = c;

                date_ligne.AddCell(cell_date);

                //Ajout du tableau date
                doc.Add(date_ligne);



                //Affichage des comptes et soldes
                string texte_sel = $"Compte {tab.m_poste_plan_comptable} : {tab.m_Label}";

                // A null or empty selection adds no suffix. The two listed values print "Toutes
                // écritures" and any other value prints "Non lettrées/pointées".
                if (!string.IsNullOrEmpty(tab.m_selection))
                {
                    if (tab.m_selection == "Correction lettrage pointage" || tab.m_selection == "Tout voir")
                        texte_sel += "                      Toutes écritures";
                    else
                        texte_sel += "                      Non lettrées/pointées";
                }

                var paragraph = new Paragraph(texte_sel, m_font_normal)
                {
                    Alignment = Element.ALIGN_LEFT
                };

                // Ajouter le paragraphe au document
                doc.Add(paragraph);



                //Définir les entêtes du tableau
                Dictionary<string, string> entetes = new Dictionary<string, string>
                {
                    { "Date", "Date" },
                    { "JO", "JO." },
                    { "Libelle", "Libellé" },
                    { "Reference", "Référence" },
                    { "Lettrage", "Let." },
                    { "Debit", "Débit" },
                    { "Credit", "Crédit" }
                };

                // SOLDE is added last, so it is the rightmost column and is reached after Debit
                // and Credit when each data row is built.
                if (afficher_solde)
                    entetes.Add("SOLDE", "Solde Db");

                //Définition du tableau
                PdfPTable table = new PdfPTable(entetes.Count)
                {
                    WidthPercentage = 100,
                    SpacingBefore = 5f,
                    SpacingAfter = 5
                };
                // Relative widths, one per header: eight with the balance column and seven
                // without. SetWidths needs exactly the table's column count.
                if (afficher_solde)
                {
                    float[] widths = new float[] { 1.5f, 0.5f, 3f, 1.5f, 0.5f, 1f, 1f, 1f, };
                    table.SetWidths(widths);
                }
                else
                {
                    float[] widths = new float[] { 1.5f, 0.5f, 3f, 1.5f, 0.5f, 1f, 1f };
                    table.SetWidths(widths);
                }

                //Ajout des titre du tableau
                for (int i = 0; i < entetes.Count; i++)
                {
                    // ElementAt walks the dictionary in enumeration order. The code relies on that
                    // following insertion order, so the titles line up with the data cells built
                    // later by foreach.
                    var entete = entetes.ElementAt(i);
                    PdfPCell cell = new PdfPCell(new Phrase(entete.Value, m_font_normal))
                    {
                        HorizontalAlignment = Element.ALIGN_CENTER,
                        VerticalAlignment = Element.ALIGN_MIDDLE
                    };

                    // Vous pouvez maintenant manipuler la cellule (par exemple, l'ajouter à une PdfPTable)
                    table.AddCell(cell);
                }


                // ajout du solde antérieur si strictement nécessaire
                if (solde_prec != 0m && tab.m_StartDate! > veille)
                {
                    // This opening-balance row is printed when solde_prec is non-zero. veille is
                    // m_StartDate minus one day, so the date test holds whenever m_StartDate is
                    // set. The label is dated the day before the start, so a start on the 1st
                    // shows the last day of the previous month.
                    string libelle_solde = "SOLDE AU " + ((DateTime)tab.m_StartDate!).AddDays(-1).ToString("dd/MM/yyyy") + $": {solde_prec.ToString("N", CultureInfo.CurrentCulture)}" + " DB"; ;
                    // Every column gets a cell so the row is complete; cells other than Libellé
                    // stay empty but coloured.
                    for (int i = 0; i < entetes.Count; i++)
                    {
                        KeyValuePair<string, string> entete = entetes.ElementAt(i);

                        string valeur_a_afficher = entete.Key == "Libelle" ? libelle_solde : "";

                        PdfPCell cell = new PdfPCell(new Phrase(valeur_a_afficher, m_font_bold))
                        {
                            BackgroundColor = new BaseColor(System.Drawing.Color.LightSteelBlue),
                            HorizontalAlignment = Element.ALIGN_CENTER,
                        };

                        // Vous pouvez maintenant manipuler la cellule (par exemple, l'ajouter à une PdfPTable)
                        table.AddCell(cell);
                    }

                    // For this selection the carried balance is dropped. The running balance and
                    // the closing balance start from zero, and a second row restates the balance
                    // as 0 on the day before the earliest entry.
                    if (tab.m_selection == "Non lettrees")
                    {
                        solde_prec = 0;
                        solde_progress = 0m;
                        // FirstOrDefault returns null when donnees is empty; the second balance
                        // row is then not printed.
                        var ecr1 = donnees.OrderBy(x => x.Date).FirstOrDefault();

                        if (ecr1 is not null)
                            libelle_solde = "SOLDE AU " + ((DateTime)ecr1.Date).AddDays(-1).ToString("dd/MM/yyyy") + $": {solde_prec.ToString("N", CultureInfo.CurrentCulture)}" + " DB"; ;
                        // Testing ecr1 in the loop condition adds either all cells of this row or
                        // none, so no partial row reaches the table.
                        for (int i = 0; ecr1 is not null && i < entetes.Count; i++)
                        {
                            KeyValuePair<string, string> entete = entetes.ElementAt(i);

                            string valeur_a_afficher = entete.Key == "Libelle" ? libelle_solde : "";

                            PdfPCell cell = new PdfPCell(new Phrase(valeur_a_afficher, m_font_bold))
                            {
                                BackgroundColor = new BaseColor(System.Drawing.Color.LightSteelBlue),
                                HorizontalAlignment = Element.ALIGN_CENTER,
                            };

                            // Vous pouvez maintenant manipuler la cellule (par exemple, l'ajouter à une PdfPTable)
                            table.AddCell(cell);

                        }

                    }
                }
                else
                {
                    // Without an opening row, the running balance and the closing balance start
                    // from zero.
                    solde_prec = 0;
                    solde_progress = 0m;
                }


                //Ajout des lignes du tableau
                // Ajout des données au tableau

                Decimal solde = solde_prec;
                // solde is the running debit balance shown in the SOLDE column. It starts at the
                // opening balance, or at zero when one of the branches above cleared it.
                Decimal ancienSolde = solde;
                foreach (var donnee in donnees)
                {
                    foreach (var entete in entetes)
                    {
                        // The default cell text is the EcritureData property named by the header
                        // key, turned into a string. A key with no matching property, or a null
                        // value, gives an empty cell unless a case below replaces it.
                        string valeur_a_afficher = typeof(EcritureData).GetProperty(entete.Key)?.GetValue(donnee, null)?.ToString() ?? "";

                        switch (entete.Key)
                        {
                            case "Date":
                                PropertyInfo? dateProperty = typeof(EcritureData).GetProperty(entete.Key);
                                string? dateString = dateProperty?.GetValue(donnee, null)?.ToString();

                                // The date goes through its string form. Text that
                                // DateTime.TryParse cannot read in the current culture leaves the
                                // cell empty.
                                if (DateTime.TryParse(dateString, out DateTime dateValue))
                                {
                                    valeur_a_afficher = dateValue.ToString("dd/MM/yyyy");
                                }
                                else
                                {
                                    valeur_a_afficher = "";
                                }

                                break;
                            case "SOLDE":
                                // SOLDE is enumerated after Debit and Credit, so the balance shown
                                // already includes the current entry. For example, 300 opening
                                // plus a debit of 100 on the row shows 400.
                                valeur_a_afficher = solde.ToString("N", CultureInfo.CurrentCulture);
                                break;
                            case "Debit":
                                if (!string.IsNullOrEmpty(donnee.Debit))
                                {    
                                    // Convert.ToDecimal parses with the current culture. Text it
                                    // cannot read throws FormatException, which ends the whole
                                    // generation through the catch below.
                                    solde += Convert.ToDecimal(donnee.Debit);
                                }
                                break;
                            case "Credit":
                                if (!string.IsNullOrEmpty(donnee.Credit))
                                {    
                                    // Credits lower the debit balance. Both updates run even when
                                    // the SOLDE column is hidden; solde is only read for that
                                    // column.
                                    solde -= Convert.ToDecimal(donnee.Credit);
                                }
                                break;
                        }

                        // Libellé is left-aligned; every other data column is centred.
                        PdfPCell cell = new PdfPCell(new Phrase(valeur_a_afficher, m_font_normal))
                        {
                            HorizontalAlignment = (entete.Key == "Libelle") ? Element.ALIGN_LEFT : Element.ALIGN_CENTER,
                            VerticalAlignment = Element.ALIGN_MIDDLE
                        };
                        table.AddCell(cell);
                    }
                }

                // Ligne des totaux provisoires
                string libelle_solde_total = "SOLDE AU " + ((DateTime)tab.m_EndDate!).AddDays(0).ToString("dd/MM/yyyy") + $": {(deb_courant + solde_prec - cred_courant).ToString("N", CultureInfo.CurrentCulture)}" + " DB"; ;
                // This is the closing-balance row: deb_courant + solde_prec - cred_courant. For
                // example, 1,000 debit, 400 credit and 300 opening give 900 DB. It uses solde_prec
                // after any reset above. The period totals sit in the Debit and Credit columns and
                // are left blank when zero.
                for (int i = 0; i < entetes.Count; i++)
                {
                    KeyValuePair<string, string> entete = entetes.ElementAt(i);

                    string valeur_a_afficher = "";

                    switch (entete.Key)
                    {
                        case "Libelle":
                            valeur_a_afficher = libelle_solde_total;
                            break;
                        case "Debit":
                            if (deb_courant != 0m)
                            {
                                valeur_a_afficher = deb_courant.ToString("N", CultureInfo.CurrentCulture);
                            }
                            break;
                        case "Credit":
                            if (cred_courant != 0m)
                            {
                                valeur_a_afficher = cred_courant.ToString("N", CultureInfo.CurrentCulture);
                            }
                            break;
                        default:
                            valeur_a_afficher = "";
                            break;
                    }


                    PdfPCell cell = new PdfPCell(new Phrase(valeur_a_afficher, m_font_bold))
                    {
                        BackgroundColor = new BaseColor(System.Drawing.Color.LightSteelBlue),
                        HorizontalAlignment = Element.ALIGN_CENTER,
                    };

                    // Vous pouvez maintenant manipuler la cellule (par exemple, l'ajouter à une PdfPTable)
                    table.AddCell(cell);
                }


                // Ligne TOTAL LETTRES
                for (int i = 0; i < entetes.Count; i++)
                {
                    // In this lettered-totals row, unlike the row above, m_let_debit and
                    // m_let_credit are printed even when zero.
                    KeyValuePair<string, string> entete = entetes.ElementAt(i);
                    string valeur_a_afficher = "";
                    switch (entete.Key)
                    {
                        case "Libelle":
                            valeur_a_afficher = "Ecritures lettrées";
                            break;
                        case "Debit":
                            valeur_a_afficher = tab.m_let_debit.ToString("N", CultureInfo.CurrentCulture);
                            break;
                        case "Credit":
                            valeur_a_afficher = tab.m_let_credit.ToString("N", CultureInfo.CurrentCulture);
                            break;
                        default:
                            valeur_a_afficher = "";
                            break;
                    }


                    PdfPCell cell = new PdfPCell(new Phrase(valeur_a_afficher, m_font_bold))
                    {
                        BackgroundColor = new BaseColor(System.Drawing.Color.LightSteelBlue),
                        HorizontalAlignment = Element.ALIGN_CENTER
                    };

                    // Vous pouvez maintenant manipuler la cellule (par exemple, l'ajouter à une PdfPTable)
                    table.AddCell(cell);
                }

                // Ajout du tableau au document PDF
                doc.Add(table);

                // Fermeture du document
                doc.Close();

                // Récupère le PDF généré
                byte[] bytes_fichier_pdf = memoryStream.ToArray();

                // doc.Close has already written the whole file. MemoryStream.ToArray still works
                // on a closed stream, so the bytes are the finished PDF. The download is awaited
                // before returning, so a failing download surfaces as an exception rather than a
                // result.
                await m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                return bytes_fichier_pdf;
            }
        }

        catch (Exception e)
        {
            // Callers receive a plain Exception whose message is the original's full text,
            // including its stack trace; the original is not attached as InnerException.
            throw new Exception(e.ToString());
        }
    }

    /// <summary>
    /// Renders a journal listing with the same header and table layout as the ledger, but without
    /// opening or running balances: header, caption, titles, one row per entry and one totals row.
    /// tab.m_StartDate must have a value, since .Value is read first.
    /// </summary>
    public async Task<byte[]> GenerateTableau_EcrituresJournal_PDFAsync(string nom_fichier, List<EcritureData> donnees, Tab_Journal tab, bool afficher_solde = false)
    {
        try
        {
            DateTime veille = tab.m_StartDate!.Value.AddDays(-1);

            using (var memoryStream = new MemoryStream())
            {
                //Création du document
                Document doc = new Document(PageSize.A4, m_marge_left, m_marge_right, m_marge_top, m_marge_bottom);

                // Crée un PdfWriter qui écrit dans le MemoryStream
                PdfWriter writer = PdfWriter.GetInstance(doc, memoryStream);
                // Assigner le gestionnaire d'événements pour les en-têtes et pieds de page
                writer.PageEvent = new PdfEventHelper();

                // Ouvre le document
                doc.Open();

                // Date du jour au format jj/mm/yyyy
                string date_entete = DateTime.Now.ToShortDateString();

                var soc = Societe.Societe_en_cours;
                if (soc is not null)
                    date_entete += "     " + soc.Soc_Nom_Courant + " ( " + soc.Soc_raison_sociale + " ) ";

                // This is the same centred, borderless header table as in the ledger report, set
                // up through property assignments.
                PdfPTable date_ligne = new PdfPTable(2);
                date_ligne.SpacingAfter = 10.0f;
                date_ligne.TotalWidth = doc.PageSize.Width - doc.LeftMargin - doc.RightMargin;
                date_ligne.SetWidths(new float[] { 80f, 20f, });
                PdfPCell c = new PdfPCell(new Phrase(date_entete, m_font_bold));
                c.Border = 0;
                c.HorizontalAlignment = 1;
                c.Colspan = 2;
                PdfPCell cell_date = c;

                date_ligne.AddCell(cell_date);

                //Ajout du tableau date
                doc.Add(date_ligne);


                //Affichage des comptes et soldes
                string texte_sel = $"Compte {tab.m_poste_journal} : {tab.m_Label}";


                // The caption shows the journal code and label, with no selection suffix.
                var paragraph = new Paragraph(texte_sel, m_font_normal)
                {
                    Alignment = Element.ALIGN_LEFT
                };

                // Ajouter le paragraphe au document
                doc.Add(paragraph);



                //Définir les entêtes du tableau
                Dictionary<string, string> entetes = new Dictionary<string, string>
                {
                    { "Poste", "Poste" },
                    { "Date", "Date" },
                    { "Intitule", "Intitulé" },
                    { "Libelle", "Libellé" },
                    { "Reference", "Référence." },
                    { "Debit", "Débit" },
                    { "Credit", "Crédit" },
                    { "LL", "LL" },
                };

                // With the balance column the table has nine columns; without it, eight.
                if (afficher_solde)
                    entetes.Add("SOLDE", "Solde Db");

                //Définition du tableau
                PdfPTable table = new PdfPTable(entetes.Count)
                {
                    WidthPercentage = 100,
                    SpacingBefore = 5f,
                    SpacingAfter = 5
                };
                // Widths must match entetes.Count exactly: nine values with afficher_solde,
                // eight otherwise.
                float[] widths = afficher_solde
                    ? new float[] { 1.5f, 1f, 2f, 3f, 1.5f, 1f, 1f, 0.5f, 1f, }
                    : new float[] { 1.5f, 1f, 2f, 3f, 1.5f, 1f, 1f, 0.5f, };
                table.SetWidths(widths);

                //Ajout des titre du tableau
                for (int i = 0; i < entetes.Count; i++)
                {
                    var entete = entetes.ElementAt(i);
                    PdfPCell cell = new PdfPCell(new Phrase(entete.Value, m_font_normal))
                    {
                        HorizontalAlignment = Element.ALIGN_CENTER,
                        VerticalAlignment = Element.ALIGN_MIDDLE
                    };

                    // Vous pouvez maintenant manipuler la cellule (par exemple, l'ajouter à une PdfPTable)
                    table.AddCell(cell);
                }

                //Ajout des lignes du tableau
                // Ajout des données au tableau
                foreach (var donnee in donnees)
                {
                    foreach (var entete in entetes)
                    {
                        // Every column, SOLDE included, is read from the EcritureData property of
                        // the same name; only Date is reformatted.
                        string valeur_a_afficher = typeof(EcritureData).GetProperty(entete.Key)?.GetValue(donnee, null)?.ToString() ?? "";

                        if (entete.Key == "Date")
                        {
                            PropertyInfo? dateProperty = typeof(EcritureData).GetProperty(entete.Key);
                            string? dateString = dateProperty?.GetValue(donnee, null)?.ToString();

                            // A missing or unparsable date prints as an empty cell.
                            if (DateTime.TryParse(dateString, out DateTime dateValue))
                            {
                                valeur_a_afficher = dateValue.ToString("dd/MM/yyyy");
                            }
                            else
                            {
                                valeur_a_afficher = "";
                            }
                        }

                        PdfPCell cell = new PdfPCell(new Phrase(valeur_a_afficher, m_font_normal))
                        {
                            HorizontalAlignment = (entete.Key == "Libelle") ? Element.ALIGN_LEFT : Element.ALIGN_CENTER,
                        };
                        table.AddCell(cell);
                    }
                }


                // Ligne TOTAL LETTRES
                for (int i = 0; i < entetes.Count; i++)
                {
                    // This totals row is fed from tab.total_debit and tab.total_credit. Both are
                    // printed even when zero, under the same "Ecritures lettrées" label as the
                    // ledger's lettered row.
                    KeyValuePair<string, string> entete = entetes.ElementAt(i);
                    string valeur_a_afficher = "";
                    switch (entete.Key)
                    {
                        case "Libelle":
                            valeur_a_afficher = "Ecritures lettrées";
                            break;
                        case "Debit":
                            valeur_a_afficher = tab.total_debit.ToString("N", CultureInfo.CurrentCulture);
                            break;
                        case "Credit":
                            valeur_a_afficher = tab.total_credit.ToString("N", CultureInfo.CurrentCulture);
                            break;
                        default:
                            valeur_a_afficher = "";
                            break;
                    }


                    PdfPCell cell = new PdfPCell(new Phrase(valeur_a_afficher, m_font_bold))
                    {
                        BackgroundColor = new BaseColor(System.Drawing.Color.LightSteelBlue),
                        HorizontalAlignment = Element.ALIGN_CENTER,
                        VerticalAlignment = Element.ALIGN_MIDDLE
                    };

                    // Vous pouvez maintenant manipuler la cellule (par exemple, l'ajouter à une PdfPTable)
                    table.AddCell(cell);
                }

                // Ajout du tableau au document PDF
                doc.Add(table);

                // Fermeture du document
                doc.Close();

                // Récupère le PDF généré
                byte[] bytes_fichier_pdf = memoryStream.ToArray();

                // The download is awaited before the bytes are returned, as in the ledger method.
                await m_fileDownloadService.TelechargerFichierPDF(nom_fichier, bytes_fichier_pdf);

                return bytes_fichier_pdf;
            }

        }
        catch (Exception e)
        {
            // Errors are rewrapped the same way as in the ledger method.
            throw new Exception(e.ToString());
        }

    }

    #endregion
}
