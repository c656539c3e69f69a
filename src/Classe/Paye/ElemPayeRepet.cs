/*
 * Repeats ElemPaye's fields under an Epr_ prefix, without Ep_mt_bull and Ep_nbj_abs. It adds an
 * Epr_debut to Epr_fin window alongside the Epr_dat1 and Epr_dat2 pair.
 */
using System;

namespace BraleZo.Siteweb.Classe.Paye
{
    public class ElemPayeRepet
    {
        /// <summary>
        /// These two dates are separate from Epr_dat1 and Epr_dat2. Unset, they read as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime Epr_debut { get; set; }
        public DateTime Epr_fin { get; set; }
        public int Epr_sal { get; set; }
        public int Epr_emploi { get; set; }
        public int Epr_num_paye { get; set; }
        public int Epr_rub { get; set; }
        public string Epr_libelle { get; set; }
        public DateTime Epr_dat1 { get; set; }
        public DateTime Epr_dat2 { get; set; }
        public decimal Epr_heures { get; set; }
        public decimal Epr_montant { get; set; }
        public string Epr_fix { get; set; }
    }
}
