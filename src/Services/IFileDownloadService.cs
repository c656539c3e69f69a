/*
 * Declares downloads of CSV text, and of Excel or PDF content given as bytes, each under a file
 * name.
 */
using System.Dynamic;

namespace BraleZo.Siteweb.Services
{
    public interface IFileDownloadService
    {
        Task TelechargerFichierCsv(string nom_fichier, string contenu_fichier);
        Task TelechargerFichierExcel(string nom_fichier, byte[] contenu_fichier);
        Task TelechargerFichierPDF(string nom_fichier, byte[] contenu_fichier);


    }

}
