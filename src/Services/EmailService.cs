/*
 * Sends HTML e-mails with optional attachments over SMTP, and checks address syntax. Sender
 * settings come from the first row of the infos_mail table, read through the data service.
 * EnvoyerEmailInBackground first rejects an empty recipient list, then calls Recup_InfosMail,
 * checks the port, builds the message and sends it. Success is reported in a snackbar, and any
 * failure along this path is caught and shown in an error dialog, so callers never receive an
 * exception from it. AdresseMailValide is independent of the sending path.
 */
using BraleZo.Siteweb.Classe.Divers;
using BraleZo.Siteweb.Components.Dialog.Divers;
using ClosedXML.Excel;
using Dapper;
using ExcelDataReader;
using MudBlazor;
using System.Linq;
using System.Net;
using System.Net.Mail;

namespace BraleZo.Siteweb.Services
{
    /// <summary>
    /// Service envoi d'emails.
    /// </summary>
    public class EmailService : IEmailService
    {
        #region Déclaration des variables
        /// <summary>
        /// Shows the error dialog when sending fails.
        /// </summary>
        private readonly IDialogService m_dialogService;
        /// <summary>
        /// Shows the informational message for an empty recipient list and the success message
        /// after sending.
        /// </summary>
        private readonly ISnackbar m_snackbar;
        /// <summary>
        /// Runs the settings query in Recup_InfosMail.
        /// </summary>
        private readonly IDataService m_dataService;

        /// <summary>
        /// Settings row as read from the database. The port stays a string here and is parsed to an
        /// int only at send time. if_copie_cachee is not filled by Recup_InfosMail, so it stays
        /// false.
        /// </summary>
        public class Infos_mail
        {
            public string if_adresse { get; set; }
            public string if_smtp { get; set; }
            public string if_port { get; set; }
            public string if_mdp { get; set; }
            public string if_ssl { get; set; }
            public bool if_copie_cachee { get; set; }
        }
        #endregion

        // Constructeur
        public EmailService(IDialogService dialog, ISnackbar snackbar, IDataService dataService)
        {
            m_dialogService = dialog;
            m_snackbar = snackbar;
            m_dataService = dataService;
        }

        /// <summary>
        /// Envoi un e-mail avec pièces jointes.
        /// </summary>
        public async Task EnvoyerEmailInBackground(List<string> adresses_destinataires, string objet_du_message, string message, List<(byte[], string, string)> fichiers)
        {
            string message_recap = "";
            try
            {
                // --------------------
                // Envoi de la requête
                // --------------------
                #region Envoi de la requête

                if (adresses_destinataires == null || adresses_destinataires.Count <= 0)
                {
                    // A null or empty list stops here before any database query, with an
                    // informational snackbar rather than the error dialog.
                    m_snackbar.Add("Envoi de l'email annulé car aucun destinataire n'a été renseigné.", Severity.Info);
                    m_snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;
                    return;
                }

                Infos_mail infos_mail = await Recup_InfosMail();
                // Null means the infos_mail table returned no row; the exception thrown here is
                // caught below and shown in the error dialog.
                if (infos_mail == null)
                {
                    string message_erreur = "Aucun paramètre mail n'est configuré dans votre logiciel de gestion commerciale 'Gest Comm'. Si vous envoyez des mails, pensez à renseigner ces paramètres dans 'Gest Comm'.";
                    throw new Exception(message_erreur);
                }

                // Créer le message email
                using MailMessage mail = new MailMessage
                {
                    From = new MailAddress(infos_mail.if_adresse),
                    Subject = objet_du_message,
                    Body = message,
                    IsBodyHtml = true, // OPtion pour envoi de mail html
                };

                // Every recipient goes into Bcc, so none of them sees the other addresses; an
                // address that cannot be parsed throws here and ends in the error dialog.
                foreach (string adresse in adresses_destinataires)
                {
                    mail.Bcc.Add(adresse);
                }

                // Vérifie si la valeur de if_port est valide
                if (!int.TryParse(infos_mail.if_port, out int if_port))
                {
                    // A value such as "587" parses to 587, while an empty or non-numeric value
                    // ends here and the message is thrown into the catch block.
                    message_recap = "Envoi du mail annulé : Impossible de récupérer le port renseigné dans les paramètres mail. La valeur enregistrée en base de données '" + infos_mail.if_port + "' pose problème. Veuillez la modifier pour profiter de l'envoi de mails.";
                    throw new Exception(message_recap);
                }

                // Ajout les pièces jointes si vous en avez
                if (fichiers != null && fichiers.Count > 0)
                {
                    foreach (var fichier in fichiers)
                    {
                        // Each tuple holds the content bytes, the file name shown in the mail and
                        // the media type. The stream wraps the bytes and is read from position
                        // zero when the message is sent.
                        var memoryStream = new MemoryStream(fichier.Item1);
                        memoryStream.Position = 0;
                        Attachment attachment = new Attachment(memoryStream, fichier.Item2, fichier.Item3);
                        mail.Attachments.Add(attachment);
                    }
                }

                // Configurer le client SMTP
                using (SmtpClient smtpClient = new SmtpClient(infos_mail.if_smtp, if_port)
                {
                    Credentials = new NetworkCredential(infos_mail.if_adresse, infos_mail.if_mdp),
                    EnableSsl = true
                })
                {
                    // Envoyer le message
                    await smtpClient.SendMailAsync(mail);
                }

                message_recap = "Email envoyé avec succès à " + string.Join(", ", adresses_destinataires) + ".";
                m_snackbar.Add(message_recap, Severity.Success);
                m_snackbar.Configuration.PositionClass = Defaults.Classes.Position.TopCenter;

                #endregion
            }
            catch (Exception ex)
            {
                // Catches every failure above, including the settings query, the port check and
                // the SMTP send.
                message_recap = "Erreur lors de l'envoi du mail : " + ex.Message;

                // Clicking outside does not close the dialog; the user closes it with its close
                // button.
                DialogOptions options = new DialogOptions
                {
                    BackdropClick = false,
                    CloseButton = true
                };

                // The dialog receives the full exception text with its stack trace, not only
                // ex.Message.
                var parametres = new DialogParameters<DialogErreur>
                {
                    { x => x.m_message, ex.ToString() },
                };

                await m_dialogService.ShowAsync<DialogErreur>("Erreur lors de l'envoi du mail", parametres, options);
            }
        }
        /// <summary>
        /// Récupéré les informations mail depuis GESTCOMM
        /// </summary>
        public async Task<Infos_mail> Recup_InfosMail()
        {
            try
            {
                #region Envoi de la récupération des informations mail dans Gest Comm
                // --------------------
                // Envoi de la requête
                // --------------------

                Infos_mail infos_mail = null;

                string sql = "SELECT * FROM infos_mail";

                // Création d'un token de délai d'attente
                var cancellationTokenSource = new CancellationTokenSource();
                // The query is cancelled after Constantes.m_timeOut_requete seconds.
                cancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));

                IEnumerable<dynamic> r = await m_dataService.QueryAsync<dynamic>(sql, cancellationTokenSource.Token);

                if (r != null && r.Any() == true)
                {
                    // Only the first row is used if the table holds several.
                    dynamic record = r.FirstOrDefault();

                    if (record != null)
                    {
                        infos_mail = new Infos_mail
                        {
                            if_adresse = record.if_adresse,
                            if_smtp = record.if_smtp,
                            if_port = record.if_port,
                            if_mdp = record.if_mdp,
                            if_ssl = record.if_ssl
                        };
                    }
                }
                #endregion

                // Null when the query returned no row.
                return infos_mail;
            }
            catch (Exception ex)
            {
                // Any error, including a timeout cancellation, is rethrown as a plain Exception
                // whose message is the original exception's full text.
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Vérifie si l'adresse mail est valide.
        /// </summary>
        public bool AdresseMailValide(string email)
        {
            try
            {
                // A null or empty input makes the constructor throw, which the catch turns into
                // false.
                var addr = new MailAddress(email); // Vérifie si l'email est valide
                return addr.Address == email;     // Vérifie que l'email ne contient pas d'espace ou autre
            }
            catch
            {
                return false;
            }
        }
    }
}
