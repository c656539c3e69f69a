/*
 * Shows an error or success message in a MudBlazor dialog built from DialogErreur and waits until
 * the user closes it. Failures are written to the console and never passed back to the caller.
 */
using MudBlazor;
using BraleZo.Siteweb.Components.Dialog.Divers;

namespace BraleZo.Siteweb.Services;

public static class ClassErreur
{
    /// <summary>
    ///  affiche la fenêtre message d'erreur
    /// </summary>
    /// <remarks>The flags after backGroundClick are the callers' own names for how the error is handled; the window shows the same way for all of them.</remarks>
    public static async Task AfficheErreur(IDialogService dialog, string titreErreur, string messageErreur,
        bool success = false, bool boutonFermer = true, bool backGroundClick = false,
        bool traiteErreur = true, bool retour_login = false, bool crash = false, bool m_isPageEvenement = false, bool m_evenementFermeture = false,
        bool m_bsetVisible_pour_production = true, bool m_bconserver_action_de_base = false, bool m_bafficher_detail = true)
    {
        // With no dialog service, nothing is shown and the method returns at once.
        if (dialog == null)
        {
            Console.WriteLine("⚠️ IDialogService est null !");
            return;
        }
        try
        {
            // The window can be dismissed by clicking outside it only when backGroundClick is
            // true.
            DialogOptions options = new()
            {
                BackdropClick = backGroundClick,
                CloseButton = boutonFermer,
                MaxWidth = MaxWidth.ExtraLarge,
                FullWidth = true
            };
            // Only the message and success flag reach the dialog component; the title is passed
            // separately.
            DialogParameters parametres = new()
            {
                { "m_message", messageErreur },
                { "m_success", success }
            };
            IDialogReference reference = dialog.Show<DialogErreur>(titreErreur, parametres, options);
            // Awaiting the result keeps the caller paused until the window closes.
            await reference.Result;
        }
        catch (ObjectDisposedException)
        {
            // Each exception is swallowed here after logging.
            Console.WriteLine("⚠️ IDialogService a été supprimé !");
        }
        catch (Exception ex)
        {
            Console.WriteLine("❌ Erreur dans AfficheErreur : " + ex.Message);
        }
    }

}
