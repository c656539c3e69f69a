/*
 * Pairs a Cont_code string with a Cont_libelle label; both stay null until set.
 */
namespace BraleZo.Siteweb.Classe.Paye
{
    public class Contrat
    {
        public string Cont_code { get; set; }
        public string Cont_libelle { get; set; }
    }
}
