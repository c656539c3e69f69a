/*
 * Plain data holder: an int id, a code string and three nullable decimals that may stay unset.
 */
namespace BraleZo.Siteweb.Classe.Compta
{
    public class LigneDeclarationTva
    {
        public int Id_tva { get; set; }

        public string Code_decl { get; set; }

        public decimal? Base_ht { get; set; }

        public decimal? Taux { get; set; }

        public decimal? Mt_tva { get; set; }
    }
}
