/*
 * Describes one entry with id Rc_id, a label, an organisme and several codes. It also carries A, B
 * and C percentages plus a forfait, each repeated under a _sal suffix. Rc_poste and
 * Rc_poste_charge are ints, while Rc_imposable and Rc_obligatoire are strings that are null until
 * set.
 */
namespace BraleZo.Siteweb.Classe.Paye
{
    public class RetraiteComplementaire
    {
        public int Rc_id { get; set; }
        public string Rc_libelle { get; set; }
        public string Rc_organisme { get; set; }
        /// <summary>
        /// These pourc and forfait fields follow the same A, B, C plus forfait layout, with _sal
        /// twins, as the taux and mt fields of CotisationRetraite.
        /// </summary>
        public decimal Rc_pourc_A { get; set; }
        public decimal Rc_pourc_B { get; set; }
        public decimal Rc_pourc_C { get; set; }
        public string Rc_periode { get; set; }
        public int Rc_poste { get; set; }
        public int Rc_poste_charge { get; set; }
        public decimal Rc_forfait { get; set; }
        public decimal Rc_pourc_A_sal { get; set; }
        public decimal Rc_pourc_B_sal { get; set; }
        public decimal Rc_pourc_C_sal { get; set; }
        public decimal Rc_forfait_sal { get; set; }
        public string Rc_imposable { get; set; }
        /// <summary>
        /// The contract reference, organisme code, delegataire code and two address lines line up
        /// with the Ip_mutuelle_ and Ip_prevoyance_ groups in InfosPaye.
        /// </summary>
        public string Rc_reference_contrat { get; set; }
        public string Rc_code_organisme { get; set; }
        public string Rc_code_delegataire_gestion { get; set; }
        public string Rc_adr1 { get; set; }
        public string Rc_adr2 { get; set; }
        public string Rc_obligatoire { get; set; }
    }
}
