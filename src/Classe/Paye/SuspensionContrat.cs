/*
 * Records one dated span, Sp_debut to Sp_fin, with a string motif code for a Sp_num_sala and
 * Sp_num_emploi pair.
 */
using System;

namespace BraleZo.Siteweb.Classe.Paye
{
    public class SuspensionContrat
    {
        public int Sp_id { get; set; }
        public int Sp_num_sala { get; set; }
        public int Sp_num_emploi { get; set; }
        public DateTime Sp_debut { get; set; }
        public DateTime Sp_fin { get; set; }
        public string Sp_motif_code { get; set; }
    }
}
