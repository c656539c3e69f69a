/*
 * Describes one cheque taken in payment: drawer name, bank, cheque number, due date, amount,
 * order, fac value and whether it is to be exchanged.
 */
namespace BraleZo.Siteweb.Classe.Norme
{
    public class Class_cheq_encaiss
    {
        public string nom = "";
        public string banq = "";
        public string num_cheq = "";
        /// <summary>
        /// This default is always overwritten, because the constructor assigns every field.
        /// </summary>
        public DateTime echeance = ClassVente.date_null;
        public decimal montant;
        public int ordre;
        public int fac;
        public bool a_echanger;

        public Class_cheq_encaiss(string nom, string banq, string num_cheq, DateTime echeance, decimal mt, int _ordre, int fac, bool a_echanger)
        {
            this.nom = nom;
            this.banq = banq;
            this.num_cheq = num_cheq;
            this.echeance = echeance;
            this.montant = mt;
            this.ordre = _ordre;
            this.fac = fac;
            this.a_echanger = a_echanger;
        }
    }
}
