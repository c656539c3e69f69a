/*
 * Declares address validation and background sending of a message with attachments to a list of
 * recipients.
 */
using Microsoft.AspNetCore.Http;
using System.Net.Mail;

namespace BraleZo.Siteweb.Services
{
    public interface IEmailService
    {
        bool AdresseMailValide(string email);
        Task EnvoyerEmailInBackground(List<string> adresses_destinataires, string objet_du_message, string message, List<(byte[], string, string)> fichiers);

    }

}
