/*
 * Records one dated span identified by Tpt_id and tied to Tpt_num_sala and Tpt_num_emploi, with a
 * decimal Tpt_montant_perte for that span.
 */
using System;

namespace BraleZo.Siteweb.Classe.Paye
{
    public class TempsPartielTherapeutique
    {
        public int Tpt_id { get; set; }
        public int Tpt_num_sala { get; set; }
        public int Tpt_num_emploi { get; set; }
        public DateTime Tpt_debut { get; set; }
        public DateTime Tpt_fin { get; set; }
        public decimal Tpt_montant_perte { get; set; }
    }
}
