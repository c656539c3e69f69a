/*
 * Carries one set of payroll contribution settings as plain settable properties, with no logic of
 * its own. Two DateTime bounds and a modification date frame the set. Every rate, ceiling and
 * amount is a decimal, so arithmetic on them avoids binary floating-point rounding.
 */
using BraleZo.Siteweb.Services;
using Dapper;
using MudBlazor;
using System;
using System.Xml.Serialization;
using static Dapper.SqlMapper;

namespace BraleZo.Siteweb.Classe.Divers
{
    public class TauxCotisation
    {

        /// <summary>
        /// Both dates are non-nullable, so an instance built without them holds DateTime.MinValue
        /// in each.
        /// </summary>
        public DateTime Tc_debut_periode { get; set; }
        public DateTime Tc_fin_periode { get; set; }
        /// <summary>
        /// tc_util is a short and starts in lowercase, unlike its neighbours, so code that reads it
        /// by name must use this exact spelling.
        /// </summary>
        public short tc_util { get; set; }
        /// <summary>
        /// The prefix here is Ttc, not Tc, so a search on the Tc_ prefix misses this date.
        /// </summary>
        public DateTime Ttc_date_modif { get; set; }
        /// <summary>
        /// From here on each property is a decimal amount or rate. A default instance holds zero in
        /// all of them, which a calculation would treat as a real zero.
        /// </summary>
        public decimal Tc_smic_mensuel { get; set; }
        public decimal Tc_smic_horaire { get; set; }
        public decimal Tc_tranche_A { get; set; }
        public decimal Tc_tranche_B { get; set; }
        public decimal Tc_tranche_C { get; set; }
        public decimal Tc_tranche_1 { get; set; }
        public decimal Tc_tranche_2 { get; set; }
        /// <summary>
        /// Most contributions come as a pair of members ending in _po and _pp. Some, such as
        /// Tc_alloc_fam_pp or Tc_AT_pp, exist only with the _pp ending, so code that walks both
        /// sides must handle these one-sided entries.
        /// </summary>
        public decimal Tc_maladie_po { get; set; }
        public decimal Tc_maladie_pp { get; set; }
        public decimal Tc_vieillesse_po_plaf { get; set; }
        public decimal Tc_vieillesse_pp_plaf { get; set; }
        public decimal Tc_vieillesse_po_deplaf { get; set; }
        public decimal Tc_vieillesse_pp_deplaf { get; set; }
        public decimal Tc_alloc_fam_pp { get; set; }
        public decimal Tc_AT_pp { get; set; }
        public decimal Tc_contrib_sol_pp { get; set; }
        public decimal Tc_fnal_pp_plaf { get; set; }
        public decimal Tc_fnal_pp_deplaf { get; set; }
        public decimal Tc_transport_pp { get; set; }
        public decimal Tc_taux_base_csg { get; set; }
        public decimal Tc_csg_ded_impo_po { get; set; }
        public decimal Tc_csg_non_ded_impo_po { get; set; }
        public decimal Tc_crds_po { get; set; }
        public decimal Tc_prevoyance_pp { get; set; }
        public decimal Tc_AGS_pp { get; set; }
        public decimal Tc_ass_chomage_po { get; set; }
        public decimal Tc_ass_chomage_pp { get; set; }
        public decimal Tc_arcco_non_cadre_1_po { get; set; }
        public decimal Tc_arcco_non_cadre_1_pp { get; set; }
        public decimal Tc_arcco_non_cadre_2_po { get; set; }
        public decimal Tc_arcco_non_cadre_2_pp { get; set; }
        public decimal Tc_arcco_cadre_A_po { get; set; }
        public decimal Tc_arcco_cadre_A_pp { get; set; }
        public decimal Tc_agirc_cadre_B_po { get; set; }
        public decimal Tc_agirc_cadre_B_pp { get; set; }
        public decimal Tc_agirc_cadre_C_po { get; set; }
        public decimal Tc_agirc_cadre_C_pp { get; set; }
        public decimal Tc_cet_cadre_ABC_po { get; set; }
        public decimal Tc_cet_cadre_ABC_pp { get; set; }
        public decimal Tc_agff_A_po { get; set; }
        public decimal Tc_agff_A_pp { get; set; }
        public decimal Tc_agff_non_cadre_2_po { get; set; }
        public decimal Tc_agff_non_cadre_2_pp { get; set; }
        public decimal Tc_agff_cadre_B_po { get; set; }
        public decimal Tc_agff_cadre_B_pp { get; set; }
        public decimal Tc_prevoyance_cadre_A_pp { get; set; }
        public decimal Tc_apec_B_po { get; set; }
        public decimal Tc_apec_B_pp { get; set; }
        /// <summary>
        /// Nothing in the type separates these members from the rates above: each is a plain
        /// decimal with no unit attached.
        /// </summary>
        public decimal Tc_forf_apec_an_cadre_po { get; set; }
        public decimal Tc_forf_apec_an_cadre_pp { get; set; }
        public decimal Tc_forf_gmp_mens_cadre_po { get; set; }
        public decimal Tc_forf_gmp_mens_cadre_pp { get; set; }
        public decimal Tc_plafond_gmp_mens { get; set; }
        /// <summary>
        /// Apart from Tc_compl_maladie_pp, the members from here on carry no _po or _pp ending and
        /// stand as single values.
        /// </summary>
        public decimal Tc_taxe_apprentissage { get; set; }
        public decimal Tc_contribution_dvlpt_apprent { get; set; }
        public decimal Tc_participation_formation_0 { get; set; }
        public decimal Tc_participation_formation_10 { get; set; }
        public decimal Tc_participation_formation_20 { get; set; }
        public decimal Tc_participation_formation_cdd { get; set; }
        public decimal Tc_participation_construction_20 { get; set; }
        public decimal Tc_taxe_salaire { get; set; }
        public decimal Tc_forfait_social { get; set; }
        public decimal Tc_forfait_social_bis { get; set; }
        public decimal Tc_syndicat { get; set; }
        public decimal Tc_complt_af { get; set; }
        public decimal Tc_penibilite_universelle { get; set; }
        public decimal Tc_penibilite_expo_1_facteur { get; set; }
        public decimal Tc_penibilite_expo_plus_facteur { get; set; }
        public decimal Tc_compl_maladie_pp { get; set; }
        public decimal Tc_indem_rupconv_retraite { get; set; }
    }
}
