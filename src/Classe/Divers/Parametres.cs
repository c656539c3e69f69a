/*
 * Holds per-instance settings with fixed defaults set in the constructor: quick accounting display
 * on, mail-sending prompt off, and a preset program path.
 */
namespace BraleZo.Siteweb.Classe.Divers
{
    public class Parametres
    {                
		// Paramètres Comptabilité
		public bool m_comptabilite_affichage_rapide { get; set; }
        public bool m_comptabilite_demander_envoi_par_mail { get; set; }
        public string? m_chemin_programme_MAJ_Webapi { get; set; }

		public Parametres()
        {
            m_comptabilite_affichage_rapide = true;
            m_comptabilite_demander_envoi_par_mail = false;
            m_chemin_programme_MAJ_Webapi = "C:\\\\Program Files (x86)\\\\BRALEZO\\\\MAJ_Webapi\\\\";
        }
    }
}
