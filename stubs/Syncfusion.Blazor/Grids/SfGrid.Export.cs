// Part of the Syncfusion Blazor stand-in library (the real packages are not available here).
using System.Globalization;
using ClosedXML.Excel;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Data;
using Syncfusion.Blazor.Grids.Exports;
using Syncfusion.Blazor.Grids.Internal;

namespace Syncfusion.Blazor.Grids;

public partial class SfGrid<TValue>
{
    /// <summary>Writes the rows (current page or all pages) and the visible columns (or <see cref="ExcelExportProperties.Columns"/>)
    /// to an .xlsx workbook, with detail rows from ExcelDetailTemplateExporting, and downloads it.</summary>
    public Task ExportToExcelAsync(ExcelExportProperties excelExportProperties, object workbook = null, bool? isMultipleExport = null, bool? isAsync = null)
        => Run(async () =>
        {
            // The workbook, isMultipleExport and isAsync arguments are ignored in this stub,
            // whereas Syncfusion uses a passed workbook to put several grids into one file.
            var props = excelExportProperties ?? new ExcelExportProperties();
            var cols = props.Columns?.Count > 0 ? props.Columns : VisibleColumns.Select(x => x.Col).Where(c => c.Commands.Count == 0).ToList();
            var rows = props.ExportType == ExportType.AllPages ? m_all : m_view;
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Feuil1");
            for (int c = 0; c < cols.Count; c++)
            {
                var cell = ws.Cell(1, c + 1);
                cell.Value = cols[c].HeaderText ?? cols[c].Field ?? "";
                cell.Style.Font.Bold = true;
                cell.Style.Alignment.Horizontal = ExcelAlign(cols[c].HeaderTextAlign);
                if (double.TryParse(cols[c].Width, NumberStyles.Float, CultureInfo.InvariantCulture, out var px)) ws.Column(c + 1).Width = Math.Max(8, px / 7);
            }
            int r = 2;
            var detail = m_events?.ExcelDetailTemplateExporting;
            foreach (var row in rows)
            {
                for (int c = 0; c < cols.Count; c++)
                {
                    var cell = ws.Cell(r, c + 1);
                    object value = ValueAccessor.Get(row, cols[c].Field);
                    cell.Value = XLCellValue.FromObject(value is decimal or float ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : value, CultureInfo.CurrentCulture);
                    string numberFormat = ExcelNumberFormat(cols[c].Format, value);
                    if (numberFormat != null) cell.Style.NumberFormat.Format = numberFormat;
                    cell.Style.Alignment.Horizontal = ExcelAlign(cols[c].TextAlign);
                }
                r++;
                if (detail == null || props.ExcelDetailRowMode == ExcelDetailRowMode.None) continue;
                var args = new ExcelDetailTemplateEventArgs<TValue> { ParentRow = new() { Data = row }, RowInfo = new ExcelDetailRowInfo() };
                detail(args);
                var lines = (args.RowInfo.Headers ?? new()).Select(h => (Row: h, Header: true)).Concat((args.RowInfo.Rows ?? new()).Select(d => (Row: d, Header: false))).ToList();
                if (lines.Count == 0) continue;
                int first = r;
                foreach (var (line, header) in lines)
                {
                    foreach (var dc in line.Cells ?? new())
                    {
                        var cell = ws.Cell(r, dc.Index + 2);
                        cell.Value = XLCellValue.FromObject(dc.CellValue, CultureInfo.CurrentCulture);
                        if (header) cell.Style.Font.Bold = true;
                    }
                    r++;
                }
                var group = ws.Rows(first, r - 1);
                group.Group();
                if (props.ExcelDetailRowMode == ExcelDetailRowMode.Collapse) group.Collapse();
            }
            using var ms = new MemoryStream();
            wb.SaveAs(ms);
            await DownloadAsync(FileName(props.FileName, ".xlsx"), ms.ToArray(), ExportMimeTypes.Excel);
        });

    /// <summary>Writes the rows and visible columns to a PDF (orientation, page header, repeated column headers) and downloads it.</summary>
    public Task ExportToPdfAsync(PdfExportProperties pdfExportProperties, object pdfDocument = null, bool? isMultipleExport = null, bool? isAsync = null)
        => Run(async () =>
        {
            // The pdfDocument, isMultipleExport and isAsync arguments are ignored here, whereas
            // Syncfusion uses a passed PDF document to put several grids into one file.
            var props = pdfExportProperties ?? new PdfExportProperties();
            // PdfExportProperties.Columns is never read, so the PDF always gets the visible
            // non-command columns, unlike Syncfusion, which exports the listed columns when that
            // list is given.
            var cols = VisibleColumns.Select(x => x.Col).Where(c => c.Commands.Count == 0).ToList();
            float headerHeight = (float)((props.Header?.FromTop ?? 0) + (props.Header?.Height ?? 0));
            using var ms = new MemoryStream();
            var doc = new Document(props.PageOrientation == PageOrientation.Landscape ? PageSize.A4.Rotate() : PageSize.A4, 20, 20, 20 + headerHeight, 20);
            var writer = PdfWriter.GetInstance(doc, ms);
            if (props.Header?.Contents?.Count > 0) writer.PageEvent = new PdfHeaderWriter(props.Header);
            doc.Open();
            if (cols.Count > 0)
            {
                var table = new PdfPTable(cols.Count) { WidthPercentage = 100, HeaderRows = props.IsRepeatHeader ? 1 : 0 };
                table.SetWidths(cols.Select(c => double.TryParse(c.Width, NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && w > 0 ? (float)w : 100f).ToArray());
                var headFont = FontFactory.GetFont(BaseFont.HELVETICA_BOLD, 8);
                var font = FontFactory.GetFont(BaseFont.HELVETICA, 8);
                foreach (var c in cols)
                    table.AddCell(new PdfPCell(new Phrase(c.HeaderText ?? c.Field ?? "", headFont)) { HorizontalAlignment = PdfAlign(c.HeaderTextAlign), BackgroundColor = new BaseColor(235, 235, 235), Padding = 3 });
                // Every row of every page is written, whatever props.ExportType says, unlike the
                // Excel export above and unlike Syncfusion, which honours ExportType for PDF as
                // well.
                foreach (var row in m_all)
                    foreach (var c in cols)
                        table.AddCell(new PdfPCell(new Phrase(FormatValue(c, row), font)) { HorizontalAlignment = PdfAlign(c.TextAlign), Padding = 3 });
                doc.Add(table);
            }
            else doc.Add(new Paragraph(" "));
            doc.Close();
            await DownloadAsync(FileName(props.FileName, ".pdf"), ms.ToArray(), ExportMimeTypes.Pdf);
        });

    /// <summary>Sends the file to the browser through the site's <c>downloadFile(fileName, bytes, mime)</c> script function.</summary>
    private async Task DownloadAsync(string fileName, byte[] content, string mime)
    {
        if (JS != null) await JS.InvokeVoidAsync("downloadFile", fileName, content, mime);
    }

    private static string FileName(string name, string extension) => string.IsNullOrWhiteSpace(name) ? "Export" + extension : name;

    private static XLAlignmentHorizontalValues ExcelAlign(TextAlign a) => a switch
    {
        TextAlign.Right => XLAlignmentHorizontalValues.Right,
        TextAlign.Center => XLAlignmentHorizontalValues.Center,
        _ => XLAlignmentHorizontalValues.Left,
    };

    private static int PdfAlign(TextAlign a) => a switch { TextAlign.Right => Element.ALIGN_RIGHT, TextAlign.Center => Element.ALIGN_CENTER, _ => Element.ALIGN_LEFT };

    /// <summary>Excel number format for a column format (N2, C2, dd/MM/yyyy...), or null.</summary>
    private static string ExcelNumberFormat(string format, object value)
    {
        if (value is DateTime) return string.IsNullOrEmpty(format) ? "dd/MM/yyyy" : format;
        if (string.IsNullOrEmpty(format) || value == null || value is string || value is bool) return null;
        char kind = char.ToUpperInvariant(format[0]);
        int decimals = format.Length > 1 && int.TryParse(format[1..], out var d) ? d : 2;
        string number = "#,##0" + (decimals > 0 ? "." + new string('0', decimals) : "");
        return kind switch
        {
            'N' => number,
            'C' => number + " \"" + CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol + "\"",
            'P' => "0" + (decimals > 0 ? "." + new string('0', decimals) : "") + "%",
            _ => format,
        };
    }

    /// <summary>Draws the page-header contents on every page.</summary>
    private sealed class PdfHeaderWriter : PdfPageEventHelper
    {
        private readonly PdfHeader m_header;
        public PdfHeaderWriter(PdfHeader header) => m_header = header;

        public override void OnEndPage(PdfWriter writer, Document document)
        {
            foreach (var c in m_header.Contents.Where(c => c.Type == ContentType.Text && !string.IsNullOrEmpty(c.Value)))
            {
                float size = (float)(c.Style?.FontSize > 0 ? c.Style.FontSize : 12);
                var font = FontFactory.GetFont(BaseFont.HELVETICA, size, ParseColor(c.Style?.TextBrushColor));
                float x = document.LeftMargin + (float)(c.Position?.X ?? 0);
                float y = document.PageSize.Height - 20 - (float)m_header.FromTop - (float)(c.Position?.Y ?? 0) - size;
                ColumnText.ShowTextAligned(writer.DirectContent, Element.ALIGN_LEFT, new Phrase(c.Value, font), x, y, 0);
            }
        }

        private static BaseColor ParseColor(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length != 7 || hex[0] != '#' || !int.TryParse(hex[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                return BaseColor.Black;
            return new BaseColor((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }
    }
}
