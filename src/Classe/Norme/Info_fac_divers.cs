/*
 * Carries a name and two address lines, set together by the constructor.
 */
namespace BraleZo.Siteweb.Classe.Norme
{
    public class Info_fac_divers
    {
        public string nom = "";
        public string adr1 = "";
        public string adr2 = "";

        public Info_fac_divers(string nom, string adr1, string adr2)
        {
            this.nom = nom;
            this.adr1 = adr1;
            this.adr2 = adr2;
        }
    }
}
