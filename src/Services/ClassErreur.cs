using MudBlazor;
using BraleZo.Siteweb.Components.Dialog.Divers;

namespace BraleZo.Siteweb.Services;

public static class ClassErreur
{
    /// <summary>
    ///  affiche la fenêtre message d'erreur
    /// </summary>
    public static async Task AfficheErreur(IDialogService dialog, string titreErreur, string messageErreur,
        bool success = false, bool boutonFermer = true, bool backGroundClick = false)
    {
        if (dialog == null)
        {
            Console.WriteLine("⚠️ IDialogService est null !");
            return;
        }
        try
        {
            DialogOptions options = new()
            {
                BackdropClick = backGroundClick,
                CloseButton = boutonFermer,
                MaxWidth = MaxWidth.ExtraLarge,
                FullWidth = true
            };
            // Keys must match the parameter names declared on DialogErreur; Blazor throws at
            // runtime on an unknown name, which the catch below only logs.
            DialogParameters parametres = new()
            {
                { "m_message", messageErreur },
                { "m_success", success }
            };
            IDialogReference reference = dialog.Show<DialogErreur>(titreErreur, parametres, options);
            // Completes only when the dialog is closed, so a caller awaiting this method waits for
            // the user.
            await reference.Result;
        }
        catch (ObjectDisposedException)
        {
            Console.WriteLine("⚠️ IDialogService a été supprimé !");
        }
        catch (Exception ex)
        {
            Console.WriteLine("❌ Erreur dans AfficheErreur : " + ex.Message);
        }
    }

}
