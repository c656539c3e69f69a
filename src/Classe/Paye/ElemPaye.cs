/*
 * Describes one entry tied to Ep_sal, Ep_emploi, Ep_num_paye and Ep_rub. It carries a label, two
 * dates, hours, two decimal amounts, an Ep_fix string and a day count.
 */
using System;

namespace BraleZo.Siteweb.Classe.Paye
{
    public class ElemPaye
    {
        public int Ep_sal { get; set; }
        public int Ep_emploi { get; set; }
        public int Ep_num_paye { get; set; }
        public int Ep_rub { get; set; }
        public string Ep_libelle { get; set; }
        /// <summary>
        /// DateTime cannot be null, so an unset date reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime Ep_dat1 { get; set; }
        public DateTime Ep_dat2 { get; set; }
        public decimal Ep_heures { get; set; }
        public decimal Ep_montant { get; set; }
        public string Ep_fix { get; set; }
        public decimal Ep_mt_bull { get; set; }
        public int Ep_nbj_abs { get; set; }
    }
}
