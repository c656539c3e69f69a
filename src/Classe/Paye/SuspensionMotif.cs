/*
 * Pairs an Sm_code string with an Sm_libelle label; both stay null until set.
 */
namespace BraleZo.Siteweb.Classe.Paye
{
    public class SuspensionMotif
    {
        public string Sm_code { get; set; }
        public string Sm_libelle { get; set; }
    }
}
