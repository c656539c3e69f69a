/*
 * Holds a single set of settings with no identifying key field, unlike the other classes here. All
 * fields are strings except four ints: Ip_periode_anciennete, Ip_pourc_anciennete,
 * Ip_compte_tiket_resto and Ip_compte_pas. Every string field is null until set, and this class
 * does not restrict which values they hold.
 */
namespace BraleZo.Siteweb.Classe.Paye
{
    public class InfosPaye
    {
        public string Ip_code_ape { get; set; }
        public string Ip_ursaaf { get; set; }
        public string Ip_num_ursaaf { get; set; }
        public string Ip_assedic { get; set; }
        public string Ip_convention { get; set; }
        /// <summary>
        /// Ip_pourc_anciennete is an int, while Cotsal_taux_anciennete in CotisationSal is a short,
        /// so copying one into the other needs an explicit cast.
        /// </summary>
        public int Ip_periode_anciennete { get; set; }
        public int Ip_pourc_anciennete { get; set; }
        public string Ip_code_org_retraite_emp { get; set; }
        public string Ip_num_rattach_retraite_emp { get; set; }
        public string Ip_code_org_retraite_cad { get; set; }
        public string Ip_num_rattach_retraite_cad { get; set; }
        public string Ip_code_capimmec_cad { get; set; }
        public string Ip_num_capimmec_cad { get; set; }
        public int Ip_compte_tiket_resto { get; set; }
        /// <summary>
        /// Many of the string fields below, such as the plus_, lodeom, cice and affiche_ fields,
        /// may hold short codes. This class does not enforce any particular encoding.
        /// </summary>
        public string Ip_renfort_lodeom { get; set; }
        public string Ip_secteur_at { get; set; }
        public string Ip_risque_at { get; set; }
        public string Ip_plus_19 { get; set; }
        public string Ip_lodeom { get; set; }
        public string Ip_org_formation { get; set; }
        public string Ip_gmp_mensuel { get; set; }
        public string Ip_idcc { get; set; }
        /// <summary>
        /// The four affiche_ strings are named after the coeff, contrat, emploi and categorie
        /// fields of Emploi.
        /// </summary>
        public string Ip_affiche_coeff { get; set; }
        public string Ip_affiche_contrat { get; set; }
        public string Ip_affiche_emploi { get; set; }
        public string Ip_affiche_categorie { get; set; }
        public string Ip_cice { get; set; }
        public string Ip_org_dispo { get; set; }
        /// <summary>
        /// The mutuelle and prevoyance groups share one layout: num_contrat, nom, adr1, adr2,
        /// code_org, code_delegataire, code_population and code_option. The population and option
        /// codes match the per-employment strings in Emploi and RetraiteSalarie.
        /// </summary>
        public string Ip_mutuelle_num_contrat { get; set; }
        public string Ip_mutuelle_nom { get; set; }
        public string Ip_mutuelle_adr1 { get; set; }
        public string Ip_mutuelle_adr2 { get; set; }
        public string Ip_prevoyance_num_contrat { get; set; }
        public string Ip_prevoyance_nom { get; set; }
        public string Ip_prevoyance_adr1 { get; set; }
        public string Ip_prevoyance_adr2 { get; set; }
        public string Ip_mutuelle_code_org { get; set; }
        public string Ip_mutuelle_code_delegataire { get; set; }
        public string Ip_mutuelle_code_population { get; set; }
        public string Ip_mutuelle_code_option { get; set; }
        public string Ip_prevoyance_code_org { get; set; }
        public string Ip_prevoyance_code_delegataire { get; set; }
        public string Ip_prevoyance_code_population { get; set; }
        public string Ip_prevoyance_code_option { get; set; }
        public string Ip_plus_9 { get; set; }
        public int Ip_compte_pas { get; set; }
        public string Ip_taxe_salaire { get; set; }
        public string Ip_plus_49 { get; set; }
        public string Ip_taxe_sal_carbu { get; set; }
        public string Ip_prime_anciennete_perm { get; set; }
        public string Ip_prime_anciennete_basee_sur_salaire_mini_conv { get; set; }
        public string Ip_salaire_base_mini_base_sur_salaire_conv { get; set; }
        public string Ip_cp_maladie { get; set; }
        public string Ip_regroupe_conges { get; set; }
    }
}
