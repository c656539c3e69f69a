/*
 * Holds every field of an accounting entry as a nullable string, dates and amounts included.
 * Nothing here parses or checks the values, so any format rules belong to the code that fills or
 * reads it.
 */
namespace BraleZo.Siteweb.Classe.Compta;

public class EcritureComptableString
{
    public string? Id { get; set; }
    public string? Date_Ecr { get; set; }
    public string? Journal { get; set; }
    public string? Libelle { get; set; }
    public string? Reference { get; set; }
    public string? Debit { get; set; }
    public string? Credit { get; set; }
    public string? Lettrage { get; set; }
    public string? Date_Lettrage { get; set; }
    public string? Util { get; set; }
    public string? Date_Util { get; set; }
    public string? Exo_Cpt { get; set; }
    public string? Lt { get; set; }
    public string? Date_Valid { get; set; }
    public string? Code_Ana { get; set; }
    public string? Ec_ag { get; set; }
    public string? Ec_origine { get; set; }
    public string? Poste { get; set; }
    public string? Intitule { get; set; }
    /// <summary>
    /// Debit, Credit and this field are independent strings; nothing in this class keeps them
    /// consistent with each other.
    /// </summary>
    public string? Solde_Db { get; set; }
}
