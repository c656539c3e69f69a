/*
 * Property-only class of integer, decimal and string values; Ea_ref alone is nullable, so code
 * reading it must handle a missing value.
 */
namespace BraleZo.Siteweb.Classe.Stocks
{
    public class Elem_achat
    {
        public int Ea_fac { get; set; }
        public decimal Ea_qte { get; set; }
        public decimal Ea_ht { get; set; }
        public decimal Ea_tva { get; set; }
        public int Ea_art { get; set; }
        public int? Ea_ref { get; set; }
        public int Ea_ligne { get; set; }
        public decimal Ea_ecotaxe { get; set; }
        public string Ea_colis { get; set; }
    }
}
