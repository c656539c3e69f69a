/*
 * Holds one accounting right with starting and ending account bounds.
 */
namespace BraleZo.Siteweb.Classe.Divers
{
    public class Droit_Util_Compta
    {
        public int duc_id { get; set; }
        public int duc_cpt_debut { get; set; }
        public int duc_cpt_fin { get; set; }
    }
}
