/*
 * Shows popups through SfDialogService: a single-button alert and a two-button confirmation that
 * returns a bool. Both methods absorb exceptions, so callers never receive an error from a failed
 * dialog.
 */
using Syncfusion.Blazor.Popups;

namespace BraleZo.Siteweb.Services
{
    public class MessageService : IMessageService
    {
        #region Déclaration des variables
        private readonly SfDialogService m_dialogService;
        #endregion

        public MessageService(SfDialogService dialog)
        {
            m_dialogService = dialog;
        }

        /// <summary>
        /// Permet d'afficher une pop-up avec simplement un OK en bouton.
        /// </summary>
        public async Task AfficherMessage(string titre, string texte)
        {
            try
            {
                // The service takes the text first and the title second, the reverse of this
                // method's parameter order; any exception is ignored.
                await m_dialogService.AlertAsync(texte, titre);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Permet d'afficher une pop-up pour une demande de confirmation avec 2 boutons : oui et non.
        /// </summary>
        public async Task<bool> PoserQuestionOuiNon(string titre, string texte, string valide_message = "Oui", string annule_message = "Non")
        {
            try
            {
                // Button labels default to "Oui" and "Non" and can be replaced by the caller.
                var options = new DialogOptions
                {
                    PrimaryButtonOptions = new DialogButtonOptions
                    {
                        Content = valide_message
                    },
                    CancelButtonOptions = new DialogButtonOptions
                    {
                        Content = annule_message
                    }
                };

                bool retour = false;

                bool? dialog_response = await m_dialogService.ConfirmAsync(texte, titre, options);

                // A null answer counts as false, the same as a "no" answer.
                retour = dialog_response.HasValue && dialog_response.Value;

                return retour;
            }
            catch (Exception ex)
            {
                // Any failure while showing the dialog is treated as a refusal.
                return false;
            }
        }
    }
}
