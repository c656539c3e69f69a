/*
 * Describes one payment: mode, label, amount, change to give back, a deferred flag and order.
 */
namespace BraleZo.Siteweb.Classe.Norme
{
    public class Reglement
    {
        public int mode;
        public string libelle = "";
        public decimal montant;
        public decimal a_rendre;
        public bool portefeuille;
        public int ordre;

        /// <summary>
        /// The argument order differs from the fields: plus_tard fills portefeuille, and the last
        /// argument, rendu, fills a_rendre.
        /// </summary>
        public Reglement(int mode, decimal montant, string libelle, bool plus_tard, int ordre, decimal rendu)
        {
            this.mode = mode;
            this.montant = montant;
            this.libelle = libelle;
            this.portefeuille = plus_tard;
            this.ordre = ordre;
            this.a_rendre = rendu;
        }
    }
}
