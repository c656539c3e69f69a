namespace BraleZo.Siteweb.Classe.Compta;
/// <summary>
/// Date cannot be null, so an unset row reads as DateTime.MinValue; Debit and Credit are text, not
/// decimals.
/// </summary>
public class EcritureData
{
    public int? Poste { get; set; }
    public string? Intitule { get; set; }
    public DateTime Date { get; set; }  // ec_date_ecr
    public string JO { get; set; }     // ec_journal
    public string LL { get; set; }      // ec_lettrage

    public string Libelle { get; set; }   // ec_libelle
    public string Reference { get; set; } // ec_ref

    public string Debit { get; set; }     // ec_montant si ec_deb_cred == "D"
    public string Credit { get; set; }    // ec_montant si ec_deb_cred == "C"

    public string Lettrage { get; set; }  // ec_lettrage
}
