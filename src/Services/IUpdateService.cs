/*
 * Declares update checking and installation: version and status flags, an availability check, a
 * prerequisite check, and a cancellable run that reports progress as a double.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraleZo.Siteweb.Services
{
    public interface IUpdateService
    {
        string m_currentVersion { get; }
        bool m_isUpdating { get; }
        bool m_telechargement_en_cours { get; }
        bool m_maj_dispo { get; set; }
        string m_numero_version_dispo { get; set; }
        Task CheckMajAsync();
        /// <summary>
        /// Callers that omit the argument pass true.
        /// </summary>
        Task<bool> CheckPreRequisMaj(bool maj_en_cours = true);
        Task<bool> RunUpdateAsync(IProgress<double> progress, CancellationToken cancellationToken);
    }
}
