/*
 * Holds one user's access flags as independent bools, each defaulting to false. Names nest by
 * prefix, such as ua_caisse, ua_caisse_jour and ua_caisse_jour_saisie_vente. However, nothing in
 * this class makes a child flag depend on its parent, so a child can be true while its parent is
 * false. Any rule linking them must be applied by the code that reads or fills these flags.
 */
namespace BraleZo.Siteweb.Classe.Divers
{
    /// <summary>
    /// Reached from Utilisateur_siteweb.m_util_acces; it has no constructor, so a new instance
    /// grants nothing until its flags are set.
    /// </summary>
    public class Util_acces
    {
        /// <summary>
        /// ua_util stands alone; the ua_caisse flags follow, running through the ua_caisse_jour
        /// saisie and visualisation branches.
        /// </summary>
        public bool ua_util { get; set; }
        public bool ua_caisse { get; set; }
        public bool ua_caisse_jour { get; set; }
        public bool ua_caisse_jour_saisie_vente { get; set; }
        public bool ua_caisse_jour_saisie_vente_echap { get; set; }
        public bool ua_caisse_jour_saisie_vente_fiche_article { get; set; }
        public bool ua_caisse_jour_saisie_vente_remise { get; set; }
        public bool ua_caisse_jour_saisie_mvt_caisse { get; set; }
        public bool ua_caisse_jour_saisie_mvt_caisse_cli { get; set; }
        public bool ua_caisse_jour_saisie_mvt_caisse_fourn { get; set; }
        public bool ua_caisse_jour_saisie_mvt_caisse_portefeuille { get; set; }
        public bool ua_caisse_jour_saisie_mvt_caisse_cheq_impaye { get; set; }
        public bool ua_caisse_jour_saisie_mvt_caisse_es_deb_cred { get; set; }
        public bool ua_caisse_jour_saisie_mvt_caisse_loto { get; set;  }
        public bool ua_caisse_jour_saisie_vente_devis { get; set; }
        public bool ua_caisse_jour_saisie_vente_cpt_societe { get; set; }
        public bool ua_caisse_jour_saisie_vente_affich_qte_neg { get; set; }
        public bool ua_caisse_jour_saisie_vente_affic_qte { get; set; }
        public bool ua_caisse_jour_saisie_vente_forcer_montant { get; set; }
        public bool ua_caisse_jour_saisie_vente_affiche_stock_menu_vente { get; set; }
        public bool ua_caisse_jour_visualisation { get; set; }
        public bool ua_caisse_jour_visualisation_outils { get; set; }
        public bool ua_caisse_jour_visualisation_outils_sous_caisse { get; set; }
        public bool ua_caisse_jour_visualisation_outils_contrepasse { get; set; }
        public bool ua_caisse_jour_visualisation_outils_imprimer { get; set; }
        public bool ua_caisse_jour_visualisation_outils_excel { get; set; }
        public bool ua_caisse_jour_visualisation_outils_colonnes { get; set; }
        public bool ua_caisse_jour_visualisation_outils_mode_reglement { get; set; }
        /// <summary>
        /// ua_caisse_stat and ua_caisse_non_clot start their own sub-branches of ua_caisse; the
        /// flags still follow no enforced hierarchy.
        /// </summary>
        public bool ua_caisse_stat { get; set; }
        public bool ua_caisse_stat_affichage_colonnes { get; set; }
        public bool ua_caisse_jour_stk_ventes { get; set; }
        public bool ua_caisse_jour_arret { get; set; }
        public bool ua_caisse_non_clot { get; set; }
        public bool ua_caisse_non_clot_controle { get; set; }
        public bool ua_caisse_non_clot_cloture { get; set; }
        /// <summary>
        /// ua_caisse_chiffres heads the last ua_caisse branch, whose children run down to
        /// ua_caisse_chiffres_versements.
        /// </summary>
        public bool ua_caisse_chiffres { get; set; }
        public bool ua_caisse_chiffres_caisses { get; set; }
        public bool ua_caisse_chiffres_caisses_reedition { get; set; }
        public bool ua_caisse_chiffres_caisses_lignes { get; set; }
        public bool ua_caisse_chiffres_caisses_stats { get; set; }
        public bool ua_caisse_chiffres_ventes { get; set; }
        public bool ua_caisse_chiffres_reglements { get; set; }
        public bool ua_caisse_chiffres_versements { get; set; }
        /// <summary>
        /// From here, the stock-side flags begin. ua_articles, ua_famille, ua_etiquettes,
        /// ua_groupes and ua_rayonnage do not share the ua_stock prefix, even though they sit
        /// beside it.
        /// </summary>
        public bool ua_stock { get; set; }
        public bool ua_articles { get; set; }
        public bool ua_articles_fiche { get; set; }
        public bool ua_articles_fiche_nvo { get; set; }
        public bool ua_articles_fiche_modif { get; set; }
        public bool ua_articles_fiche_infos { get; set; }
        public bool ua_articles_fiche_infos_histo_achats { get; set; }
        public bool ua_articles_fiche_infos_justif { get; set; }
        public bool ua_articles_fiche_infos_rectif { get; set; }
        public bool ua_articles_fiche_infos_rectif_nvo { get; set; }
        public bool ua_articles_fiche_infos_stats { get; set; }
        public bool ua_articles_fiche_outils { get; set; }
        public bool ua_famille { get; set; }
        public bool ua_famille_nvo { get; set; }
        public bool ua_famille_modif { get; set; }
        public bool ua_analyse_prix { get; set; }
        public bool ua_etiquettes { get; set; }
        public bool ua_etiquettes_modele { get; set; }
        public bool ua_etiquettes_prix { get; set; }
        public bool ua_groupes { get; set; }
        public bool ua_rayonnage { get; set; }
        public bool ua_stock_stock { get; set; }
        public bool ua_stock_stock_entree { get; set; }
        public bool ua_stock_stock_entree_modif_achat { get; set; }
        public bool ua_stock_stock_entree_modif_vente { get; set; }
        public bool ua_stock_stock_inventaire { get; set;}
        public bool ua_stock_stock_etat_stock { get; set;}
        /// <summary>
        /// The ua_stock_carbu branch runs down to ua_stock_carbu_maj; these flags are as
        /// independent as the rest.
        /// </summary>
        public bool ua_stock_carbu { get; set; }
        public bool ua_stock_carbu_jaugeage { get; set; }
        public bool ua_stock_carbu_jaugeage_nvo { get; set; }
        public bool ua_stock_carbu_jaugeage_suppr { get; set; }
        public bool ua_stock_carbu_remise_cuve { get; set; }
        public bool ua_stock_carbu_remise_nvo { get; set; }
        public bool ua_stock_carbu_gestion { get; set; }
        public bool ua_stock_carbu_irl { get; set; }
        public bool ua_stock_carbu_registre { get; set; }
        public bool ua_stock_carbu_achats { get; set; }
        public bool ua_stock_carbu_maj { get; set; }
        /// <summary>
        /// The ua_stock_fournisseurs branch runs down to ua_stock_fournisseurs_liste_cred.
        /// </summary>
        public bool ua_stock_fournisseurs { get; set; }
        public bool ua_stock_fournisseurs_fiche { get; set; }
        public bool ua_stock_fournisseurs_fiche_nvo { get; set; }
        public bool ua_stock_fournisseurs_fiche_modif { get; set; }
        public bool ua_stock_fournisseurs_cpte { get; set; }
        public bool ua_stock_fournisseurs_reglement { get; set; }
        public bool ua_stock_fournisseurs_liste_cred { get; set; }
        /// <summary>
        /// The ua_clients branch splits into facturation and gestion, and
        /// ua_clients_gestion_fiche_nvo is the last flag in the class.
        /// </summary>
        public bool ua_clients { get; set; }
        public bool ua_clients_facturation { get; set; }
        public bool ua_clients_facturation_edition { get; set; }
        public bool ua_clients_facturation_controle { get; set; }
        public bool ua_clients_facturation_controle_facture_tous { get; set; }
        public bool ua_clients_facturation_controle_changer_cli { get; set; }
        public bool ua_clients_facturation_controle_facture_selection { get; set; }
        public bool ua_clients_facturation_controle_imprimer { get; set; }
        public bool ua_clients_gestion { get; set; }
        public bool ua_clients_gestion_fiche { get; set; }
        public bool ua_clients_gestion_fiche_nvo { get; set; }
    }
}
