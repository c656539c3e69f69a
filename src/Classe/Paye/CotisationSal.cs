/*
 * Holds one flat row of payroll figures tied to Cotsal_num_sala, Cotsal_num_paye and
 * Cotsal_num_emploi. Nearly every field is a decimal that defaults to zero, so an unset figure
 * cannot be told apart from a computed zero. Three fields are strings that start as null, and
 * Cotsal_taux_anciennete is a short. The fields fall into loose families: hours and ceilings,
 * salary totals, an unprefixed block with mt_ twins in the same order, and later explicit base,
 * taux or coeff, and mt groups.
 */
namespace BraleZo.Siteweb.Classe.Paye
{
    public class CotisationSal
    {
        /// <summary>
        /// These three integers come in the same order as Cr_num_sala, Cr_num_paye and
        /// Cr_num_emploi in CotisationRetraite. ElemPaye holds the same trio as Ep_sal, Ep_emploi
        /// and Ep_num_paye, in a different order.
        /// </summary>
        public int Cotsal_num_sala { get; set; }
        public int Cotsal_num_paye { get; set; }
        public int Cotsal_num_emploi { get; set; }
        public decimal Cotsal_cp_acquis { get; set; }
        public decimal Cotsal_heures_base { get; set; }
        public decimal Cotsal_total_heures { get; set; }
        /// <summary>
        /// The three plafond and three tranche decimals are lettered A, B and C, matching the A, B
        /// and C fields of CotisationRetraite and RetraiteComplementaire. Cotsal_tranche_1 further
        /// down is a separate field outside this lettered set.
        /// </summary>
        public decimal Cotsal_plafond_A { get; set; }
        public decimal Cotsal_plafond_B { get; set; }
        public decimal Cotsal_plafond_C { get; set; }
        public decimal Cotsal_tranche_A { get; set; }
        public decimal Cotsal_tranche_B { get; set; }
        public decimal Cotsal_tranche_C { get; set; }
        /// <summary>
        /// These totals are independent auto-properties. Setting one leaves Cotsal_salaire_base,
        /// Cotsal_net_a_payer and Cotsal_mt_net_social unchanged, so any field that depends on them
        /// must be updated by whoever fills this row.
        /// </summary>
        public decimal Cotsal_salaire_brut { get; set; }
        public decimal Cotsal_salaire_imposable { get; set; }
        public decimal Cotsal_salaire_net { get; set; }
        public decimal Cotsal_nb_heures_sup { get; set; }
        public decimal Cotsal_mt_heures_sup { get; set; }
        /// <summary>
        /// Cotsal_base_csg and Cotsal_base_csg_hsup are separate bases. Cotsal_mt_csg_hsup further
        /// down matches the second by name, while Cotsal_mt_csg_bonus has no base field here.
        /// </summary>
        public decimal Cotsal_base_csg { get; set; }
        /// <summary>
        /// Cotsal_REDUCTION_fillon keeps its upper-case spelling, so any code that reaches it by
        /// name must match that spelling exactly. The two hsup reductions have no mt_ counterpart.
        /// </summary>
        public decimal Cotsal_REDUCTION_fillon { get; set; }
        public decimal Cotsal_reduction_hsup_po { get; set; }
        public decimal Cotsal_reduction_hsup_pp { get; set; }
        public decimal Cotsal_base_csg_hsup { get; set; }
        /// <summary>
        /// From here to Cotsal_base_taxe_salaire runs a block of unprefixed decimals, mostly in
        /// _po/_pp pairs. Most of them have an mt_ twin in the block that starts at
        /// Cotsal_mt_maladie_po, listed in the same order. Adding a field to one block without the
        /// other breaks that parallel. The mutuelle pair at the top has no mt_ twin.
        /// </summary>
        public decimal Cotsal_mutuelle_pp { get; set; }
        public decimal Cotsal_mutuelle_po { get; set; }
        public decimal Cotsal_maladie_po { get; set; }
        public decimal Cotsal_maladie_pp { get; set; }
        public decimal Cotsal_vieillesse_po_plaf { get; set; }
        public decimal Cotsal_vieillesse_pp_plaf { get; set; }
        public decimal Cotsal_vieillesse_po_deplaf { get; set; }
        public decimal Cotsal_vieillesse_pp_deplaf { get; set; }
        public decimal Cotsal_alloc_fam_pp { get; set; }
        public decimal Cotsal_AT_pp { get; set; }
        public decimal Cotsal_contrib_sol_pp { get; set; }
        public decimal Cotsal_fnal_pp_plaf { get; set; }
        public decimal Cotsal_fnal_pp_deplaf { get; set; }
        public decimal Cotsal_transport_pp { get; set; }
        /// <summary>
        /// Cotsal_taux_base_csg has no mt_ counterpart and sits between the transport and csg
        /// fields rather than beside Cotsal_base_csg.
        /// </summary>
        public decimal Cotsal_taux_base_csg { get; set; }
        public decimal Cotsal_csg_ded_impo_po { get; set; }
        public decimal Cotsal_csg_non_ded_impo_po { get; set; }
        public decimal Cotsal_crds_po { get; set; }
        public decimal Cotsal_prevoyance_pp { get; set; }
        public decimal Cotsal_AGS_pp { get; set; }
        public decimal Cotsal_ass_chomage_po { get; set; }
        public decimal Cotsal_ass_chomage_pp { get; set; }
        public decimal Cotsal_arcco_non_cadre_1_po { get; set; }
        public decimal Cotsal_arcco_non_cadre_1_pp { get; set; }
        public decimal Cotsal_arcco_non_cadre_2_po { get; set; }
        public decimal Cotsal_arcco_non_cadre_2_pp { get; set; }
        public decimal Cotsal_arcco_cadre_A_po { get; set; }
        public decimal Cotsal_arcco_cadre_A_pp { get; set; }
        public decimal Cotsal_agirc_cadre_B_po { get; set; }
        public decimal Cotsal_agirc_cadre_B_pp { get; set; }
        public decimal Cotsal_agirc_cadre_C_po { get; set; }
        public decimal Cotsal_agirc_cadre_C_pp { get; set; }
        public decimal Cotsal_cet_cadre_ABC_po { get; set; }
        public decimal Cotsal_cet_cadre_ABC_pp { get; set; }
        public decimal Cotsal_agff_A_po { get; set; }
        public decimal Cotsal_agff_A_pp { get; set; }
        public decimal Cotsal_agff_non_cadre_2_po { get; set; }
        public decimal Cotsal_agff_non_cadre_2_pp { get; set; }
        public decimal Cotsal_agff_cadre_B_po { get; set; }
        public decimal Cotsal_agff_cadre_B_pp { get; set; }
        public decimal Cotsal_prevoyance_cadre_A_pp { get; set; }
        public decimal Cotsal_apec_B_po { get; set; }
        public decimal Cotsal_apec_B_pp { get; set; }
        /// <summary>
        /// The forf_apec_an_cadre and forf_gmp_mens_cadre pairs, and Cotsal_plafond_gmp_mens, have
        /// no mt_ twin, unlike the pairs around them.
        /// </summary>
        public decimal Cotsal_forf_apec_an_cadre_po { get; set; }
        public decimal Cotsal_forf_apec_an_cadre_pp { get; set; }
        public decimal Cotsal_forf_gmp_mens_cadre_po { get; set; }
        public decimal Cotsal_forf_gmp_mens_cadre_pp { get; set; }
        public decimal Cotsal_plafond_gmp_mens { get; set; }
        public decimal Cotsal_taxe_apprentissage { get; set; }
        public decimal Cotsal_contribution_dvlpt_apprent { get; set; }
        public decimal Cotsal_participation_formation { get; set; }
        public decimal Cotsal_participation_formation_cdd { get; set; }
        public decimal Cotsal_participation_construction_20 { get; set; }
        public decimal Cotsal_taxe_salaire { get; set; }
        /// <summary>
        /// Cotsal_base_taxe_salaire has no mt_ twin. Cotsal_mt_taxe_salaire matches
        /// Cotsal_taxe_salaire above, not this base field.
        /// </summary>
        public decimal Cotsal_base_taxe_salaire { get; set; }
        /// <summary>
        /// This is the start of the mt_ block. Each name repeats an unprefixed field above with mt_
        /// inserted after Cotsal_, in the same order from maladie through taxe_salaire, so the two
        /// blocks can be read side by side.
        /// </summary>
        public decimal Cotsal_mt_maladie_po { get; set; }
        public decimal Cotsal_mt_maladie_pp { get; set; }
        public decimal Cotsal_mt_vieillesse_po_plaf { get; set; }
        public decimal Cotsal_mt_vieillesse_pp_plaf { get; set; }
        public decimal Cotsal_mt_vieillesse_po_deplaf { get; set; }
        public decimal Cotsal_mt_vieillesse_pp_deplaf { get; set; }
        public decimal Cotsal_mt_alloc_fam_pp { get; set; }
        public decimal Cotsal_mt_AT_pp { get; set; }
        public decimal Cotsal_mt_contrib_sol_pp { get; set; }
        public decimal Cotsal_mt_fnal_pp_plaf { get; set; }
        public decimal Cotsal_mt_fnal_pp_deplaf { get; set; }
        public decimal Cotsal_mt_transport_pp { get; set; }
        public decimal Cotsal_mt_csg_ded_impo_po { get; set; }
        public decimal Cotsal_mt_csg_non_ded_impo_po { get; set; }
        public decimal Cotsal_mt_crds_po { get; set; }
        public decimal Cotsal_mt_prevoyance_pp { get; set; }
        public decimal Cotsal_mt_AGS_pp { get; set; }
        public decimal Cotsal_mt_ass_chomage_po { get; set; }
        public decimal Cotsal_mt_ass_chomage_pp { get; set; }
        public decimal Cotsal_mt_arcco_non_cadre_1_po { get; set; }
        public decimal Cotsal_mt_arcco_non_cadre_1_pp { get; set; }
        public decimal Cotsal_mt_arcco_non_cadre_2_po { get; set; }
        public decimal Cotsal_mt_arcco_non_cadre_2_pp { get; set; }
        public decimal Cotsal_mt_arcco_cadre_A_po { get; set; }
        public decimal Cotsal_mt_arcco_cadre_A_pp { get; set; }
        public decimal Cotsal_mt_agirc_cadre_B_po { get; set; }
        public decimal Cotsal_mt_agirc_cadre_B_pp { get; set; }
        public decimal Cotsal_mt_agirc_cadre_C_po { get; set; }
        public decimal Cotsal_mt_agirc_cadre_C_pp { get; set; }
        public decimal Cotsal_mt_cet_cadre_ABC_po { get; set; }
        public decimal Cotsal_mt_cet_cadre_ABC_pp { get; set; }
        public decimal Cotsal_mt_agff_A_po { get; set; }
        public decimal Cotsal_mt_agff_A_pp { get; set; }
        public decimal Cotsal_mt_agff_non_cadre_2_po { get; set; }
        public decimal Cotsal_mt_agff_non_cadre_2_pp { get; set; }
        public decimal Cotsal_mt_agff_cadre_B_po { get; set; }
        public decimal Cotsal_mt_agff_cadre_B_pp { get; set; }
        public decimal Cotsal_mt_prevoyance_cadre_A_pp { get; set; }
        public decimal Cotsal_mt_apec_B_po { get; set; }
        public decimal Cotsal_mt_apec_B_pp { get; set; }
        public decimal Cotsal_mt_taxe_apprentissage { get; set; }
        public decimal Cotsal_mt_contribution_dvlpt_apprent { get; set; }
        public decimal Cotsal_mt_participation_formation { get; set; }
        public decimal Cotsal_mt_participation_formation_cdd { get; set; }
        public decimal Cotsal_mt_participation_construction_20 { get; set; }
        public decimal Cotsal_mt_taxe_salaire { get; set; }
        public decimal Cotsal_mt_csg_hsup { get; set; }
        /// <summary>
        /// Only the hors_lopom side carries taux fields and _po/_pp mt amounts, each in plaf and
        /// deplaf variants. The two lopom bases have no taux or mt fields of their own. These names
        /// spell out base, taux and mt, unlike the unprefixed block above.
        /// </summary>
        public decimal Cotsal_base_lopom_plaf { get; set; }
        public decimal Cotsal_base_lopom_deplaf { get; set; }
        public decimal Cotsal_base_deplaf_hors_lopom { get; set; }
        public decimal Cotsal_base_plaf_hors_lopom { get; set; }
        public decimal Cotsal_taux_deplaf_hors_lopom { get; set; }
        public decimal Cotsal_taux_plaf_hors_lopom { get; set; }
        public decimal Cotsal_mt_deplaf_hors_lopom_po { get; set; }
        public decimal Cotsal_mt_deplaf_hors_lopom_pp { get; set; }
        public decimal Cotsal_mt_plaf_hors_lopom_po { get; set; }
        public decimal Cotsal_mt_plaf_hors_lopom_pp { get; set; }
        public decimal Cotsal_mt_csg_bonus { get; set; }
        /// <summary>
        /// From here, each figure is spread over a base, a coeff or taux, and an amount. The
        /// forfait_social trio appears twice, the second with a _bis suffix, and the two sets are
        /// fully independent. The lodeom amount is spelled Cotsal_montant_lodeom rather than using
        /// the mt_ prefix.
        /// </summary>
        public decimal Cotsal_base_forfait_social { get; set; }
        public decimal Cotsal_mt_forfait_social { get; set; }
        public decimal Cotsal_coeff_forfait_social { get; set; }
        public decimal Cotsal_base_lodeom { get; set; }
        public decimal Cotsal_coeff_lodeom { get; set; }
        public decimal Cotsal_montant_lodeom { get; set; }
        public decimal Cotsal_salaire_base { get; set; }
        public decimal Cotsal_base_forfait_social_bis { get; set; }
        public decimal Cotsal_mt_forfait_social_bis { get; set; }
        public decimal Cotsal_coeff_forfait_social_bis { get; set; }
        /// <summary>
        /// The syndicat figure has only a taux and an mt field, with no base.
        /// </summary>
        public decimal Cotsal_taux_syndicat { get; set; }
        public decimal Cotsal_mt_syndicat { get; set; }
        /// <summary>
        /// cplt_af and ded_af each form a base, taux and mt triple with the same suffix layout.
        /// </summary>
        public decimal Cotsal_base_cplt_af { get; set; }
        public decimal Cotsal_taux_cplt_af { get; set; }
        public decimal Cotsal_mt_cplt_af { get; set; }
        public decimal Cotsal_base_ded_af { get; set; }
        public decimal Cotsal_taux_ded_af { get; set; }
        public decimal Cotsal_mt_ded_af { get; set; }
        /// <summary>
        /// The three penibilite variants (univ, 1_fac and plus_fac) each repeat the base, taux and
        /// mt triple.
        /// </summary>
        public decimal Cotsal_base_penibilite_univ { get; set; }
        public decimal Cotsal_taux_penibilite_univ { get; set; }
        public decimal Cotsal_mt_penibilite_univ { get; set; }
        public decimal Cotsal_base_penibilite_1_fac { get; set; }
        public decimal Cotsal_taux_penibilite_1_fac { get; set; }
        public decimal Cotsal_mt_penibilite_1_fac { get; set; }
        public decimal Cotsal_base_penibilite_plus_fac { get; set; }
        public decimal Cotsal_taux_penibilite_plus_fac { get; set; }
        public decimal Cotsal_mt_penibilite_plus_fac { get; set; }
        /// <summary>
        /// Cotsal_base_apprenti has no taux or mt companion, and Cotsal_net_a_payer and
        /// Cotsal_tranche_1 also stand alone.
        /// </summary>
        public decimal Cotsal_base_apprenti { get; set; }
        public decimal Cotsal_net_a_payer { get; set; }
        /// <summary>
        /// Cotsal_mut_pp and Cotsal_mut_po are distinct from Cotsal_mutuelle_pp and
        /// Cotsal_mutuelle_po above. They match Emploi's Emp_mut_pp and Emp_mut_po in name and
        /// decimal type.
        /// </summary>
        public decimal Cotsal_mut_pp { get; set; }
        public decimal Cotsal_mut_po { get; set; }
        public decimal Cotsal_tranche_1 { get; set; }
        /// <summary>
        /// The retenue and taux pas fields are decimals. Cotsal_type_taux_pas and
        /// Cotsal_id_taux_pas are strings, as are Emp_type_taux_pas and Emp_id_taux_pas in Emploi,
        /// and they stay null until assigned.
        /// </summary>
        public decimal Cotsal_retenue_pas { get; set; }
        public decimal Cotsal_taux_pas { get; set; }
        public string Cotsal_type_taux_pas { get; set; }
        public string Cotsal_id_taux_pas { get; set; }
        /// <summary>
        /// Cotsal_to_compl_maladie_pp uses a to_ prefix where other triples use taux_, so code that
        /// reads it by name must use this spelling.
        /// </summary>
        public decimal Cotsal_to_compl_maladie_pp { get; set; }
        public decimal Cotsal_base_compl_maladie_pp { get; set; }
        public decimal Cotsal_mt_compl_maladie_pp { get; set; }
        /// <summary>
        /// These two reductions are separate from the hsup and Cotsal_REDUCTION_fillon fields
        /// above.
        /// </summary>
        public decimal Cotsal_reduction_retraite { get; set; }
        public decimal Cotsal_reduction_chomage { get; set; }
        public decimal Cotsal_prime_anciennete { get; set; }
        /// <summary>
        /// This is a short, unlike the decimals around it. An int such as Ip_pourc_anciennete needs
        /// an explicit cast to be stored here, and values outside -32768 to 32767 do not fit.
        /// </summary>
        public short Cotsal_taux_anciennete { get; set; }
        /// <summary>
        /// Cotsal_recalc is a string, not a bool, and is null until set. This class does not
        /// restrict which values it may hold.
        /// </summary>
        public string Cotsal_recalc { get; set; }
        public decimal Cotsal_mt_net_social { get; set; }
        /// <summary>
        /// The indem_rupconv_retr figure follows the base, taux and mt triple pattern.
        /// </summary>
        public decimal Cotsal_base_indem_rupconv_retr { get; set; }
        public decimal Cotsal_taux_indem_rupconv_retr { get; set; }
        public decimal Cotsal_mt_indem_rupconv_retr { get; set; }
        /// <summary>
        /// Cotsal_base_cet stands alone, separate from the Cotsal_cet_cadre_ABC pair and its mt_
        /// twins.
        /// </summary>
        public decimal Cotsal_base_cet { get; set; }
    }
}
