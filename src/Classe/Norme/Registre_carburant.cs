/*
 * Records one fuel register entry: carb and cli ids, container, quantity, amount, and a name with
 * two address lines.
 */
namespace BraleZo.Siteweb.Classe.Norme
{
    public class Registre_carburant
    {
        public int carb, cli;
        public string conteneur = "";
        public decimal qte, montant;
        public string nom = "", ad1 = "", ad2 = "";

        /// <summary>
        /// Copies every argument into the field of the same name.
        /// </summary>
        public Registre_carburant(int carb, int cli, string conteneur, decimal qte, decimal montant, string nom, string ad1, string ad2)
        {
            this.carb = carb;
            this.cli = cli;
            this.conteneur = conteneur;
            this.qte = qte;
            this.montant = montant;
            this.nom = nom;
            this.ad1 = ad1;
            this.ad2 = ad2;
        }
    }
}
