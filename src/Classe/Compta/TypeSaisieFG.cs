/*
 * Pairs a text saisie type code with its label.
 */
namespace BraleZo.Siteweb.Classe.Compta;

public class	TypeSaisieFG
{
    public string? Code { get; set; }
    public string? Libelle { get; set; }
}
