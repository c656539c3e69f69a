namespace BraleZo.Siteweb.Classe.Compta;
/// <summary>
/// Every field is plain text, so dates and amounts must be formatted before they are set. Per the
/// field notes, a row fills Debit or Credit from ec_montant depending on ec_deb_cred.
/// </summary>
public class EcritureFec
{
    public string JournalCode { get; set; }   // ec_journal
    public string JournalLib { get; set; }    // <Exo_Cpt><Jc_code>
    public string EcritureNum { get; set; }   // ec_poste
    public string EcritureDate { get; set; }  // ec_date_ecr (string format )
    public string CompteNum { get; set; }     // ec_poste
    public string CompteLib { get; set; }     // intitulé du n° de compte 
    public string CompAuxNum { get; set; }    // poste ou 0
    public string CompAuxLib { get; set; }    // intiulé du poste ou vide 
    public string PieceRef { get; set; }      // ec_libelle
    public string PieceDate { get; set; }     // ec_date_piece (string format )
    public string EcritureLib { get; set; }   // ec_ref
    public string Debit { get; set; }         // ec_montant si ec_deb_cred == "D"
    public string Credit { get; set; }        // ec_montant si ec_deb_cred == "C"
    public string EcritureLet { get; set; }   // ec_lettrage ou ""
    public string DateLet { get; set; }       // ec_date_let (string format )
    public string ValidDate { get; set; }     // ec_date_valid (string format )
    public string MontantDevise { get; set; } // vide pour ec_montant
    public string Idevise { get; set; }       // vide 
}
