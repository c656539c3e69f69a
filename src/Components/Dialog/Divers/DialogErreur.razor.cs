/*
 * Shows a title and message passed in by the caller, colours the title by a success flag, and
 * closes itself through the cascaded dialog instance.
 */
using BraleZo.Siteweb.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BraleZo.Siteweb.Components.Dialog.Divers;
public partial class DialogErreur
{
    [CascadingParameter] private MudBlazor.MudDialogInstance MudDialog { get; set; }
    [Parameter] public string m_message { get; set; }
    [Parameter] public string m_titre { get; set; }
    [Parameter] public bool m_success { get; set; }
    private string CouleurTitre
    {
        get
        {
            // A true flag gives the success CSS class, false gives the error class.
            return m_success ? "couleur_titre_success" : "couleur_titre_erreur";
        }
    }
    private void FermeModale()
    {
        MudDialog.Close();
    }
    private void HandleKeyDown(KeyboardEventArgs e)
    {
        // Only the Enter key closes the dialog; every other key is ignored.
        if (e.Key == "Enter")
        {
            FermeModale();
        }
    }
}
