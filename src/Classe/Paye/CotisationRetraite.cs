/*
 * Holds one row of decimal figures tied to four integers: Cr_num_sala, Cr_num_paye, Cr_num_emploi
 * and Cr_retr_id. Unset decimals read as zero, so a missing figure looks the same as a real zero.
 */
namespace BraleZo.Siteweb.Classe.Paye
{
    public class CotisationRetraite
    {
        public int Cr_num_sala { get; set; }
        public int Cr_num_paye { get; set; }
        public int Cr_num_emploi { get; set; }
        public int Cr_retr_id { get; set; }
        /// <summary>
        /// Each letter A, B and C appears once as a taux field and once as an mt field, and there
        /// is one forfait amount. The _sal group below repeats that same layout, and
        /// RetraiteComplementaire uses the same lettering.
        /// </summary>
        public decimal Cr_taux_A { get; set; }
        public decimal Cr_taux_B { get; set; }
        public decimal Cr_taux_C { get; set; }
        public decimal Cr_mt_A { get; set; }
        public decimal Cr_mt_B { get; set; }
        public decimal Cr_mt_C { get; set; }
        public decimal Cr_mt_forfait { get; set; }
        public decimal Cr_taux_A_sal { get; set; }
        public decimal Cr_taux_B_sal { get; set; }
        public decimal Cr_taux_C_sal { get; set; }
        public decimal Cr_mt_A_sal { get; set; }
        public decimal Cr_mt_B_sal { get; set; }
        public decimal Cr_mt_C_sal { get; set; }
        public decimal Cr_mt_forfait_sal { get; set; }
    }
}
