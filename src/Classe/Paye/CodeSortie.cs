/*
 * Pairs a Cs_code string with a Cs_libelle label; both stay null until set.
 */
namespace BraleZo.Siteweb.Classe.Paye
{
    public class CodeSortie
    {
        public string Cs_code { get; set; }
        public string Cs_libelle { get; set; }
    }
}
