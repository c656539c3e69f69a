/*
 * Checks a remote XML file for a newer site version and, on request, hands the update to a
 * separate local helper program. CheckMajAsync must run first, because it fills the download link
 * and version that the later steps need. RunUpdateAsync then runs CheckPreRequisMaj, which
 * confirms the helper is installed and running and reads its port. Next it streams the archive to
 * disk through DownloadUpdateAsync with progress reports. It records the pending update in browser
 * local storage and posts an UpdateRequest to the helper on localhost. Every failure shows an
 * error dialog and returns false instead of throwing.
 */
using MudBlazor;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace BraleZo.Siteweb.Services
{
    public class UpdateService : IUpdateService
    {
        private readonly NavigationManager m_navigationManager;
        private readonly IDialogService m_dialogService;
        private readonly Blazored.LocalStorage.ILocalStorageService m_localStorage;
        private readonly Microsoft.JSInterop.IJSRuntime m_jsRuntime;
        private readonly Microsoft.Extensions.Logging.ILogger<UpdateService> m_logger;
        private readonly ParametresService m_parametresService;
        /// <summary>
        /// Port of the local helper as read from ServicePort.txt. It stays null until
        /// CheckPreRequisMaj succeeds, and RunUpdateAsync builds its localhost URLs from it.
        /// </summary>
        private string m_port_maj_programme;
        private string m_programme_maj_webapi_path;
        private string m_servicePortFilePath;

        /// <summary>
        /// Parsed as a decimal with invariant culture in CheckMajAsync, so it must stay a plain
        /// number with a dot separator.
        /// </summary>
        public string m_currentVersion { get; set; } = "1.3";
        /// <summary>
        /// True only from the end of the download until RunUpdateAsync returns, because its finally
        /// block resets it.
        /// </summary>
        public bool m_isUpdating { get; set; } = false;
        public bool m_telechargement_en_cours { get; set; } = false;
        public bool m_maj_dispo { get; set; } = false;
        private string numero_version_dispo;
        /// <summary>
        /// Download URL filled by CheckMajAsync. DownloadUpdateAsync returns false while it is
        /// empty.
        /// </summary>
        private string m_lien_maj_dispo;
        public string m_numero_version_dispo
        {
            get { return numero_version_dispo; }
            set { numero_version_dispo = value; }
        }

        /// <summary>
        /// The archive is written to the application base directory and replaced on each download.
        /// Its full path is what the helper receives as ZipFilePath.
        /// </summary>
        private readonly string m_localZipPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.zip");
        private readonly string m_siteRootPath = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string m_appPoolName = "siteweb";
        private const string m_VersionXmlUrl = "https://bralezo.fr/AutoUpdate/siteweb.xml";
        private readonly HttpClient m_httpClient;

        public UpdateService(
                IDialogService dialogService,
                Microsoft.Extensions.Logging.ILogger<UpdateService> logger,
                Microsoft.JSInterop.IJSRuntime jsRuntime,
                HttpClient httpClient,
                NavigationManager nav,
                Blazored.LocalStorage.ILocalStorageService localStorage,
                ParametresService paramsSercice
            )
        {
            m_dialogService = dialogService;
            m_logger = logger;
            m_jsRuntime = jsRuntime;
            m_httpClient = httpClient;
            m_navigationManager = nav;
            m_localStorage = localStorage;
            // Throws when no ParametresService is supplied, since both helper paths below are read
            // from it.
            m_parametresService = paramsSercice ?? throw new ArgumentNullException(nameof(m_parametresService));

            // Both helper paths are built once here by appending file names to the configured
            // helper folder. A later change to that setting is seen only by a new instance.
            m_programme_maj_webapi_path = m_parametresService.m_Parametres.m_chemin_programme_MAJ_Webapi + "\\\\BraleZo.Webapi.Update.exe";
            m_servicePortFilePath = m_parametresService.m_Parametres.m_chemin_programme_MAJ_Webapi + "\\\\ServicePort.txt";
        }

        public async Task CheckMajAsync()
        {
            try
            {
                // The XML is fetched with a fresh HttpClient, not the injected one.
                using var client = new HttpClient();
                var xml = await client.GetStringAsync(m_VersionXmlUrl);
                var doc = System.Xml.Linq.XDocument.Parse(xml);
                // The root must have "version" and "url" children. A missing element yields null
                // and is rejected just below, but both fields are already assigned at that point.
                m_numero_version_dispo = doc.Root.Element("version")?.Value;
                m_lien_maj_dispo = doc.Root.Element("url")?.Value;

                if (string.IsNullOrWhiteSpace(m_numero_version_dispo) || string.IsNullOrWhiteSpace(m_lien_maj_dispo))
                {
                    throw new Exception("Le fichier XML est mal formé ou incomplet.");
                }

                // Both versions are compared as decimals. For example, "1.4" against "1.3" flags
                // an update, while "1.10" parses to 1.1 and counts as lower than 1.3.
                if(!decimal.TryParse(m_numero_version_dispo, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal numero_version_dispo_decimal))
                {
                    throw new Exception("La version disponible dans le fichier XML n'est pas un nombre valide.");
                }

                if (!decimal.TryParse(m_currentVersion, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal m_currentVersion_decimal))
                {
                    throw new Exception("La version actuelle n'est pas un nombre valide.");
                }

                m_maj_dispo = numero_version_dispo_decimal > m_currentVersion_decimal;
            }
            catch (Exception e)
            {
                // On any failure m_maj_dispo keeps its previous value and only a dialog is shown.
                await ClassErreur.AfficheErreur(
                   m_dialogService,
                   "Erreur lors de la vérification des mises à jour",
                   e.Message,
                   m_bsetVisible_pour_production: false,
                   m_bconserver_action_de_base: true,
                   m_bafficher_detail: false
               );
            }
        }
        /// <summary>
        /// Returns true once the helper has accepted the deploy request, which does not mean the
        /// deploy has finished. Cancellation and every error end in a dialog and false.
        /// </summary>
        public async Task<bool> RunUpdateAsync(IProgress<double> progress, CancellationToken cancellationToken)
        {
            try
            {
                // === ÉTAPE 0 : VÉRIFIER QUE LES PROGRAMMES SONT BIEN INSTALLÉS ===
                bool premier_check_prerequis = await CheckPreRequisMaj();
                if (!premier_check_prerequis)
                {
                    return false;
                }

                // === ÉTAPE 1 : Télécharger les fichiers ===
                m_telechargement_en_cours = true;
                var downloadSuccess = await DownloadUpdateAsync(progress, cancellationToken);
                if (!downloadSuccess)
                {
                    m_telechargement_en_cours = false;
                    m_logger.LogError("Échec du téléchargement des fichiers de mise à jour.");
                    return false;
                }
                m_telechargement_en_cours = false;

                m_isUpdating = true;

                // === ÉTAPE 2 : Écrire l'état du localStorage pour gérer le PC complétement éteind ===
                await m_localStorage.SetItemAsync("maj", true);
                await m_localStorage.SetItemAsync("maj_version", m_numero_version_dispo); // On enregistre la version à installer

                // === ÉTAPE 3 : DÉCLENCHER LA MISE À JOUR VIA WEBAPI ===
                var request = new UpdateRequest
                {
                    ZipFilePath = m_localZipPath,
                    SiteRootPath = m_siteRootPath,
                    ApplicationPoolName = m_appPoolName
                };

                string target_webapi_update = "http://localhost:" + m_port_maj_programme + "/api/SiteUpdate/DeploySite";
                string target_webapi_check_status = "http://localhost:" + m_port_maj_programme + "/api/SiteUpdate/Status";

                // The request is serialised as JSON with the injected HttpClient and the caller's
                // token. A non-success status reads the response body into the log and the dialog.
                var response = await m_httpClient.PostAsJsonAsync(target_webapi_update, request, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    m_logger.LogError("Erreur lors de la mise à jour : " + errorContent);
                    await ClassErreur.AfficheErreur(
                        m_dialogService,
                        "Erreur de mise à jour",
                        $"Erreur HTTP : {response.StatusCode}\nDétail : {errorContent}",
                        m_bsetVisible_pour_production: false,
                        m_bconserver_action_de_base: true,
                        m_bafficher_detail: false
                    );
                    return false;
                }

                m_logger.LogInformation("Mise à jour déclenchée avec succès. En attente de confirmation...");
                return true;
            }
            catch (OperationCanceledException)
            {
                m_logger.LogWarning("La mise à jour a été annulée.");
                await ClassErreur.AfficheErreur(
                   m_dialogService,
                   "Mise à jour annulée",
                   "L'opération a été annulée par l'utilisateur.",
                   m_bsetVisible_pour_production: false,
                   m_bconserver_action_de_base: true,
                   m_bafficher_detail: false
               );
                return false;
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Erreur inattendue lors de la mise à jour.");
                await ClassErreur.AfficheErreur(
                    m_dialogService,
                    "Erreur de mise à jour",
                    ex.ToString(),
                    m_bsetVisible_pour_production: false,
                    m_bconserver_action_de_base: true,
                    m_bafficher_detail: false
                );
                return false;
            }
            finally
            {
                m_isUpdating = false;
            }
        }
        /// <summary>
        /// Streams the body straight to the zip file in 8192-byte chunks. It returns false when no
        /// link is known or on any error, and each outcome is logged.
        /// </summary>
        public async Task<bool> DownloadUpdateAsync(IProgress<double> progress, CancellationToken cancellationToken)
        {
            try
            {
                if (string.IsNullOrEmpty(m_lien_maj_dispo))
                {
                    return false;
                }

                m_logger.LogInformation("Démarrage du téléchargement de la mise à jour depuis {UpdateUrl}", m_lien_maj_dispo);

                using var client = new HttpClient();
                // ResponseHeadersRead returns as soon as the headers arrive, so the loop below
                // reads the body as it streams in. EnsureSuccessStatusCode turns an HTTP error
                // into the generic catch.
                using var response = await client.GetAsync(m_lien_maj_dispo, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header this stays -1, and no progress is reported at
                // all.
                var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                var receivedBytes = 0L;

                using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var fileStream = new FileStream(m_localZipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

                var buffer = new byte[8192];
                int bytesRead;

                while ((bytesRead = await responseStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    receivedBytes += bytesRead;

                    if (totalBytes > 0)
                    {
                        // For example, 4096 bytes received of 16384 reports 25.
                        var progressPercent = (double)receivedBytes / totalBytes * 100;
                        progress.Report(progressPercent);
                    }
                }

                m_logger.LogInformation("Téléchargement terminé. Fichier localisé à {LocalZipPath}", m_localZipPath);
                return true;
            }
            catch (TaskCanceledException)
            {
                m_logger.LogWarning("Téléchargement annulé par l'utilisateur.");
                await ClassErreur.AfficheErreur(
                    m_dialogService,
                    "INFO",
                    "Téléchargement annulé par l'utilisateur.",
                    m_bsetVisible_pour_production: false,
                    m_bconserver_action_de_base: true,
                    m_bafficher_detail: false
                );
                return false;
            }
            catch (Exception ex)
            {
                m_logger.LogError(ex, "Erreur lors du téléchargement de la mise à jour.");
                await ClassErreur.AfficheErreur(
                    m_dialogService,
                    "INFO",
                    "Erreur lors du téléchargement de la mise à jour.",
                    m_bsetVisible_pour_production: false,
                    m_bconserver_action_de_base: true,
                    m_bafficher_detail: false
                );
                return false;
            }
        }
        /// <summary>
        /// The checks run in a fixed order: the helper executable exists, its process is running,
        /// the port file exists, and the port is valid. The first failure shows a dialog and
        /// returns false. maj_en_cours only chooses the dialog title.
        /// </summary>
        public async Task<bool> CheckPreRequisMaj(bool maj_en_cours = true)
        {
            try
            {
                var titre_erreur = maj_en_cours ? "Mise à jour annulée - Erreur de pré-requis" : "Erreur de pré-requis pour la mise à jour du site";
                if (!File.Exists(m_programme_maj_webapi_path))
                {
                    await ClassErreur.AfficheErreur(
                        m_dialogService,
                        titre_erreur,
                       "Le logiciel MAJ_Webapi n'est pas installé à l'emplacement attendu: " + m_programme_maj_webapi_path,
                        m_bsetVisible_pour_production: false,
                        m_bconserver_action_de_base: true,
                        m_bafficher_detail: false
                    );

                    return false;
                }
                else
                {
                    m_logger.LogInformation("Le logiciel MAJ_Webapi est bien installé.");
                }

                // Matched by process name without the ".exe" extension.
                if (!await ProgrammeEnCours("BraleZo.Webapi.Update"))
                {
                    await ClassErreur.AfficheErreur(
                        m_dialogService,
                        titre_erreur,
                        "Le programme MAJ_Webapi doit être lancé pour le bon fonctionnement des mises à jour du site.",
                        m_bsetVisible_pour_production: false,
                        m_bconserver_action_de_base: true,
                        m_bafficher_detail: false
                    );
                    return false;
                }

                // Vérification de la existence du fichier ServicePort.txt dans le répertoire de MAJ_Webapi
                if (!File.Exists(m_servicePortFilePath))
                {
                    await ClassErreur.AfficheErreur(
                        m_dialogService,
                        titre_erreur,
                       "Le fichier ServicePort.txt est manquant dans le répertoire de MAJ_Webapi: " + m_programme_maj_webapi_path,
                        m_bsetVisible_pour_production: false,
                        m_bconserver_action_de_base: true,
                        m_bafficher_detail: false
                    );
                    return false;
                }

                // Lecture du port_MAJ_programme depuis le fichier ServicePort.txt
                var portText = File.ReadAllText(m_servicePortFilePath).Trim();
                if (!int.TryParse(portText, out var port) || port < 1 || port > 65535)
                {
                    await ClassErreur.AfficheErreur(
                        m_dialogService,
                        titre_erreur,
                        "Le fichier ServicePort.txt contient une valeur invalide. Merci de mettre à jour le programme MAJ_Webapi si besoin et assurez-vous qu'il soit lancé. Le numéro de port doit être un entier entre 1 et 65535.",
                        m_bsetVisible_pour_production: false,
                        m_bconserver_action_de_base: true,
                        m_bafficher_detail: false
                    );

                    return false;
                }
                else
                {
                    // Kept as the trimmed text, which is inserted into the helper URLs as is.
                    m_port_maj_programme = portText;
                    m_logger.LogInformation("ServicePort.txt trouvé, utilisation du port " + portText + ".");
                }

                return true;
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(
                   m_dialogService,
                   "Erreur de vérification des programmes de mise à jour",
                   e.ToString(),
                   m_bsetVisible_pour_production: false,
                   m_bconserver_action_de_base: true,
                   m_bafficher_detail: false
               );
                return false;
            }
        }
        /// <summary>
        /// True when at least one process with that name exists. An exception while listing
        /// processes shows a dialog and counts as not running.
        /// </summary>
        public async Task<bool> ProgrammeEnCours(string processName)
        {
            try
            {
                var processes = System.Diagnostics.Process.GetProcessesByName(processName);
                return processes.Length > 0;
            }
            catch (Exception e)
            {
                await ClassErreur.AfficheErreur(
                    m_dialogService,
                    "Erreur de vérification d'un programme en cours d'exécution",
                    e.ToString(),
                    m_bsetVisible_pour_production: false,
                    m_bconserver_action_de_base: true,
                    m_bafficher_detail: false
                );
                return false;
            }
        }
        /// <summary>
        /// JSON body posted to the helper's DeploySite endpoint. Each property defaults to an empty
        /// string.
        /// </summary>
        public class UpdateRequest
        {
            public string ZipFilePath { get; set; } = string.Empty;
            public string SiteRootPath { get; set; } = string.Empty;
            public string ApplicationPoolName { get; set; } = string.Empty;
        }
    }
}
