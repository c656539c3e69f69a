/*
 * Carries one supplier account line: number, label, active flag and balance.
 */
namespace BraleZo.Siteweb.Classe.Divers
{
    public class CompteFournisseur
    {
        public int Pc_poste { get; set; }
        public string Pc_intitule { get; set; }
        public string Pc_actif { get; set; }
        public decimal SoldeDB { get; set; }
    }
}
