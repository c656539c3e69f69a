/*
 * Carries one numbered bank line to be integrated, with its date, label, reference, detail,
 * amounts and counterpart, plus what matching found: one accounting entry, other candidate
 * entries, and a guide label and counterpart.
 */
namespace BraleZo.Siteweb.Classe.Compta;

public class  LigneIntegrationBanque
{
    public DateTime Date { get; set; }
    public string? Libelle { get; set; }
    public string? Reference { get; set; }
    public string? Detail { get; set; }
    public decimal? Debit { get; set; }
    public decimal? Credit { get; set; }
    public int? Contrepartie { get; set; }
    public int? Id_client { get; set; }
    public string? Action { get; set; }
    public  EcritureComptable? Ecriture_trouvee { get; set; }
    
    public List<EcritureComptable>? Autres_ecritures_trouvees { get; set; }
    
    public int Num_ligne { get; set; }
    
    public string? Elem_Guide_libelle_trouve { get; set; }
    public int? Elem_Guide_contrepartie_trouvee { get; set; }



}
