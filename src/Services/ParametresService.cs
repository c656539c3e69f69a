/*
 * Holds two sets of site settings, each backed by an XML file. General settings are a Parametres
 * object serialized with XmlSerializer to parametres_site.xml. Database connection values (server
 * address, instance, catalogue) live in conf_site_web.xml. The constructor loads the general
 * settings first, then either reads the connection file or writes a new one from the defaults.
 * Reading or saving connection values passes them to the data service through ChangeDbContext.
 * Saving general settings replaces the held object, raises m_ParametresChanged and shows a success
 * snackbar.
 */
using BraleZo.Siteweb.Classe.Divers;
using MudBlazor;
using System.Xml;
using System.Xml.Serialization;
using static System.Net.Mime.MediaTypeNames;

namespace BraleZo.Siteweb.Services
{
    public class ParametresService
    {
        /// <summary>
        /// Current general settings, replaced by ChargerParameters and SaveParametres and exposed
        /// read-only through m_Parametres.
        /// </summary>
        private Parametres m_parametres;
        private readonly IDialogService m_dialog;
        private readonly IDataService m_dataService;
        private readonly ISnackbar m_snackbar;

        public Parametres m_Parametres => m_parametres;

        /// <summary>
        /// Raised only by SaveParametres, after the file is written and the new object is in place,
        /// so handlers reading m_Parametres see the new values.
        /// </summary>
        public event EventHandler m_ParametresChanged;
        /// <summary>
        /// Relative name, so File.Exists and FileStream resolve it against the process's current
        /// directory.
        /// </summary>
        private readonly string fichier_config_params_nom = "parametres_site.xml";

        // Connexion
        #region Connexion

        private string fichier_config_nom = "conf_site_web.xml";

        public string Bdd_adresse_serveur { get => m_bdd_adresse_serveur; set => m_bdd_adresse_serveur = value; }
        public string Bdd_Instance { get => m_bdd_Instance; set => m_bdd_Instance = value; }
        public string Bdd_Catalogue { get => m_bdd_Catalogue; set => m_bdd_Catalogue = value; }
        /// <summary>
        /// With the default empty catalogue, a file freshly created by the constructor still gives
        /// false until a non-empty catalogue is saved.
        /// </summary>
        public bool m_params_connexion_ok => File.Exists(fichier_config_nom) && !string.IsNullOrEmpty(m_bdd_Catalogue);

        /// <summary>
        /// Defaults used when no connection file exists; Creer_fichier_configuration writes them
        /// out as the initial file.
        /// </summary>
        private string m_bdd_adresse_serveur { get; set; } = ".";
        private string m_bdd_Instance { get; set; } = "sqlexpress2014";
        private string m_bdd_Catalogue { get; set; } = "";
        #endregion


        public ParametresService(IDialogService dialog, IDataService dataService, ISnackbar snackbar)
        {
            m_dialog = dialog;
            m_dataService = dataService;
            m_snackbar = snackbar;
            // ChargerParameters assigns m_parametres itself as well as returning it. Its
            // exceptions are not caught here, so a bad settings file makes construction fail.
            m_parametres = ChargerParameters();
            // Charge la configuration.
            FormFichierConfiguration_Connexion_Load();
        }

        public Parametres ChargerParameters()
        {
            // A missing file yields a default Parametres held only in memory; nothing is written
            // until SaveParametres runs.
            if (!File.Exists(fichier_config_params_nom))
            {
                // Si le fichier n'existe pas, on initialise les paramètres avec des valeurs par défaut
                m_parametres = new Parametres();
                return m_parametres;
            }

            // The file is opened only after the existence check, so a file that disappears in
            // between makes FileMode.Open throw.
            using (FileStream reader = new(fichier_config_params_nom, FileMode.Open))
            {
                var serializer = new XmlSerializer(typeof(Parametres));
                m_parametres = (Parametres)serializer.Deserialize(reader);
                return m_parametres;
            }
        }

        /// <summary>
        /// Met à jour les paramètres dans la mémoire
        /// et sauvegarde également les paramètres dans un fichier XML
        /// </summary>
        /// <param name="parametres"></param>
        public void SaveParametres(Parametres parametres)
        {
            // FileMode.Create truncates any existing file. Writing happens before the in-memory
            // swap, so if serialization throws, m_parametres and subscribers keep the old object.
            using (FileStream writer = new(fichier_config_params_nom, FileMode.Create))
            {
                var serializer = new XmlSerializer(typeof(Parametres));
                serializer.Serialize(writer, parametres);
            }

            m_parametres = parametres;
            // Déclenche l'événement pour informer les autres pages que les paramètres ont changé
            m_ParametresChanged?.Invoke(this, EventArgs.Empty);

            // Affiche le SnackBar en haut au centre
            m_snackbar.Add("Les paramètres ont été enregistrés avec succès.", Severity.Success);
            // This sets the position on the snackbar service's shared configuration after the
            // message was added, not only for this one message.
            m_snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
        }

        #region Configuration

        /// <summary>
        /// Voir si le fichier de configuration existe
        /// Si non, on le génère avec les paramètres
        /// </summary>
        public void FormFichierConfiguration_Connexion_Load()
        {
            try
            {
                if (File.Exists(fichier_config_nom))
                {
                    Charger_Fichier_Configuration();
                }
                else
                {
                    Creer_fichier_configuration();
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message is the original's
                // full text, so callers can only catch Exception.
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Charger le fichier de configuration
        /// </summary>
        public void Charger_Fichier_Configuration()
        {
            try
            {
                if (File.Exists(fichier_config_nom))
                {
                    using (var reader = new XmlTextReader(fichier_config_nom))
                    {
                        // Ignoring the DTD and clearing the resolver keeps the reader from loading
                        // external DTDs or entities while reading the file.
                        reader.DtdProcessing = DtdProcessing.Ignore;
                        reader.XmlResolver = null;
                        // Every element at any depth is checked by local name. A repeated name
                        // overwrites the earlier value, and a missing one leaves the current value
                        // (default or previously loaded) unchanged.
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.Element)
                            {
                                switch (reader.LocalName)
                                {
                                    case "adresse_serveur":
                                        // ReadString returns the element's text, so an empty
                                        // element such as <catalogue/> sets the value to an empty
                                        // string.
                                        Bdd_adresse_serveur = reader.ReadString();
                                        break;
                                    case "instance":
                                        m_bdd_Instance = reader.ReadString();
                                        break;
                                    case "catalogue":
                                        m_bdd_Catalogue = reader.ReadString();
                                        break;
                                }
                            }
                        }
                    }
                    // On met à jour le DataService à partir du fichier de config
                    m_dataService.ChangeDbContext(m_bdd_adresse_serveur, m_bdd_Instance, m_bdd_Catalogue);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Créer le fichier de configuration
        /// </summary>
        public bool Creer_fichier_configuration()
        {
            try
            {
                // A null encoding makes the writer use UTF-8, and any existing file is
                // overwritten.
                using (var writer = new XmlTextWriter(fichier_config_nom, null))
                {
                    writer.Formatting = Formatting.Indented;
                    // Six-space indentation applies only because Formatting.Indented is set just
                    // above.
                    writer.Indentation = 6;
                    writer.Namespaces = false;

                    writer.WriteStartDocument();
                    writer.WriteComment("Fichier de configuration du site web");

                    writer.WriteStartElement("configuration");

                    // An empty prefix and namespace keep the element names unqualified, matching
                    // the LocalName cases in Charger_Fichier_Configuration.
                    writer.WriteStartElement("", "adresse_serveur", "");
                    writer.WriteString(m_bdd_adresse_serveur);
                    writer.WriteEndElement();

                    writer.WriteStartElement("", "instance", "");
                    writer.WriteString(m_bdd_Instance);
                    writer.WriteEndElement();

                    writer.WriteStartElement("", "catalogue", "");
                    writer.WriteString(m_bdd_Catalogue);
                    writer.WriteEndElement();

                    writer.WriteEndElement();

                    writer.Flush();
                }

                // Returns only true; failures are thrown instead of returning false. Unlike the
                // load and save paths, it does not call ChangeDbContext.
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Mise à jour du fichier de configuration
        /// </summary>
        /// <param name="adresse_serveur"></param>
        /// <param name="instanceSql"></param>
        /// <param name="catalogue"></param>
        public void Sauvegarder_Fichier_Configuration(string adresse_serveur, string instanceSql, string catalogue)
        {
            try
            {
                // The fields change before the file is written. If writing throws, memory holds
                // the new values while the file and data service keep the old ones.
                m_bdd_adresse_serveur = adresse_serveur;
                m_bdd_Instance = instanceSql;
                m_bdd_Catalogue = catalogue;

                using (var writer = new XmlTextWriter(fichier_config_nom, null))
                {
                    writer.Formatting = Formatting.Indented;
                    writer.Indentation = 6;
                    writer.Namespaces = false;

                    writer.WriteStartDocument();
                    writer.WriteComment("Fichier de configuration du site web");

                    writer.WriteStartElement("configuration");

                    writer.WriteStartElement("", "adresse_serveur", "");
                    writer.WriteString(adresse_serveur);
                    writer.WriteEndElement();

                    writer.WriteStartElement("", "instance", "");
                    writer.WriteString(instanceSql);
                    writer.WriteEndElement();

                    writer.WriteStartElement("", "catalogue", "");
                    writer.WriteString(catalogue);
                    writer.WriteEndElement();

                    writer.WriteEndElement();

                    writer.Flush();
                }

                // On met à jour le DataService avec ces nouvelles valeurs
                m_dataService.ChangeDbContext(m_bdd_adresse_serveur, m_bdd_Instance, m_bdd_Catalogue);
                // Shown only after both the file write and ChangeDbContext complete without
                // throwing.
                m_snackbar.Add("Les paramètres de connexion ont bien été enregistré.", Severity.Success);
                m_snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Retourne les paramètres de connexion pour les utiliser ailleurs
        /// </summary>
        /// <returns></returns>
        public (string bdd_adresse_serveur, string bdd_Instance, string bdd_Catalogue) GetDatabaseParameters()
        {
            // Returns the in-memory values, which are the defaults when no file was read and
            // nothing has been saved since.
            return (
                 bdd_adresse_serveur: m_bdd_adresse_serveur,
                 bdd_Instance: m_bdd_Instance,
                 bdd_Catalogue: m_bdd_Catalogue);
        }

        #endregion
    }
}
