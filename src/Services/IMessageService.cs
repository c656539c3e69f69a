/*
 * Declares showing a titled message and asking a yes/no question whose button labels default to
 * Oui and Non.
 */
using System.Dynamic;

namespace BraleZo.Siteweb.Services
{

    public interface IMessageService
    {
        Task AfficherMessage(string titre, string texte);

        Task<bool> PoserQuestionOuiNon(string titre, string texte, string valide_message = "Oui", string annule_message = "Non");


    }

}
