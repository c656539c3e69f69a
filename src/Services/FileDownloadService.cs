/*
 * Hands file contents to the browser-side JavaScript function downloadFile through IJSRuntime,
 * passing the file name, the content and a MIME type. CSV content goes as a string with a UTF-8
 * text/csv type, while Excel and PDF content go as byte arrays. The CSV and Excel methods rethrow
 * failures as a plain Exception carrying the original's full text. The PDF method lets interop
 * errors propagate unchanged.
 */
using BraleZo.Siteweb.Components.Dialog.Divers;
using Microsoft.JSInterop;
using MudBlazor;
using System;

namespace BraleZo.Siteweb.Services
{
    public class FileDownloadService : IFileDownloadService
    {
        #region Déclaration des variables
        private readonly IJSRuntime m_jsRuntime;
        private readonly IDialogService m_dialogService;
        #endregion

        // Constructeur
        public FileDownloadService(IJSRuntime jsRuntime, IDialogService dialogService)
        {
            m_jsRuntime = jsRuntime;
            m_dialogService = dialogService;
        }

        /// <summary>
        /// Permet de télécharger un fichier csv
        /// </summary>
        public async Task TelechargerFichierCsv(string nom_fichier, string csvContent)
        {
            try
            {
                // The charset in the type tells the browser to treat the text as UTF-8.
                await m_jsRuntime.InvokeVoidAsync("downloadFile", nom_fichier, csvContent, "text/csv;charset=utf-8;");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Permet de télécharger un fichier Excel
        /// </summary>
        public async Task TelechargerFichierExcel(string nom_fichier, byte[] excelContent)
        {
            try
            {
                // Excel bytes are sent with the generic binary type application/octet-stream.
                await m_jsRuntime.InvokeVoidAsync("downloadFile", nom_fichier, excelContent, "application/octet-stream");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Permet de télécharger un PDF
        /// </summary>
        public async Task TelechargerFichierPDF(string nom_fichier, byte[] pdfBytes)
        {
            await m_jsRuntime.InvokeVoidAsync("downloadFile", nom_fichier, pdfBytes, "application/pdf");
        }
    }
}
