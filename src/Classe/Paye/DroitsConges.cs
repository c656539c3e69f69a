/*
 * Records a decimal Dc_droit for one Dc_annee and Dc_sal pair.
 */
namespace BraleZo.Siteweb.Classe.Paye
{
    public class DroitsConges
    {
        public int Dc_annee { get; set; }
        public int Dc_sal { get; set; }
        public decimal Dc_droit { get; set; }
    }
}
