/*
 * Pairs an integer VAT sector code with its label.
 */
namespace BraleZo.Siteweb.Classe.Compta;

public class Secteur_tva
{
    public int Code { get; set; }
    public string? Libelle { get; set; }
}
