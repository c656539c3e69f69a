/*
 * Holds one numbered line with Code_Immo, a label, a VAT code, net and VAT amounts, a poste both
 * as an int and as the Temp_Poste string, an intitulé, a duration, a coefficient and a VAT sector.
 */
namespace BraleZo.Siteweb.Classe.Compta;

public class LigneFGImmo
{
    /// <summary>
    /// Shared minimum label length of 4; this class does not check it itself.
    /// </summary>
    public const int	Longueur_min_libelle=4;
    public int Num_ligne { get; set; }
    public string? Code_Immo { get; set; }
    public string? Libelle { get; set; }
    public int? Code_tva { get; set; }
    public decimal? Montant_ht { get; set; }
    public decimal? Montant_tva { get; set; }
    public int? Poste { get; set; }
    public string? Temp_Poste { get; set; }
    public string? Intitule { get; set; }
    public int? Duree { get; set; }
    public int? Coeff_assujetissement { get; set; }
    public int? Secteur_tva { get; set; }
    
 
}
