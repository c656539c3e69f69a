/*
 * Holds program-wide settings as static fields with built-in defaults, and overwrites them from
 * the name/value rows of the param_divers table. ChargerParamsDivers reads every row, trims the
 * pd_libelle column and compares it with each st_ key string. On a match it converts pd_valeur
 * into the paired field, as a yes/no flag from "O" or "N", an integer, a decimal or plain text.
 * Rows whose name matches no key are ignored, and fields with no row keep the value they already
 * hold, except controle_arret_caisse. Code that reads the fields before the first load completes
 * sees the declared defaults. An exception during the load is shown in a dialog and stops the
 * remaining rows from being read.
 */
using System;
using System.Threading.Tasks;
using MudBlazor;

namespace BraleZo.Siteweb.Classe.Divers
{
    /// <summary>
    /// All state here is static and mutable, so every reader of these fields shares one copy, and a
    /// second call of ChargerParamsDivers overwrites what the first left. The public fields carry
    /// the settings. The st_ strings are the names expected in pd_libelle. The pairing between a
    /// field and its row is made only inside the loader, not by naming, so a field and its row name
    /// often differ.
    /// </summary>
    public class ParamsDivers
    {
        /// <summary>
        /// The declared value is what callers see until a row for the setting is loaded. Flags
        /// declared true, like this one, are loaded by testing for "N". After trimming and
        /// upper-casing, "n" or "N" turns them off, and anything else, including an empty value,
        /// turns them on. This one is fed by the row named "achat_marge".
        /// </summary>
        public static bool achat_affiche_marge_coeff = true;  // (P)BT
        public static bool achat_affiche_prix_vente = true;  // (P)ST
        /// <summary>
        /// Flags declared false, like this one, are loaded by testing for "O". Only "o" or "O"
        /// turns them on. Any other value present, such as "N", "1" or an empty string, turns them
        /// off. Fed by the row "achat_cree_art".
        /// </summary>
        public static bool achat_creation_article= false;  // (P)SO
        public static bool achat_lettrage_cheq = true;  // (P)BE
        public static bool achat_montant_0 = false;  // "achat_montant_0" (P)SK
        /// <summary>
        /// Fed by the row "ac_rech_ancienne", not by the name in the trailing comment.
        /// </summary>
        public static bool achat_recherche_ancienne = false; // "achat_recherche_ancienne" (P)DF
        public static bool achat_stock_maj = false;  // "achat_stock_maj" (P)QS
        /// <summary>
        /// Fed by the row "achat_stock_avant_ap". The longer name in the trailing comment matches
        /// no key, so a row with that name would be ignored.
        /// </summary>
        public static bool achat_stock_affiche_avant_apres = false;  // "achat_stock_affiche_avant_apres" (P)RI
        /// <summary>
        /// Fed by the row "achat_import_6081"; only O turns it on.
        /// </summary>
        public static bool achat_import_frais_doss_6081 = false; // par defaut cptgle  "achat_import_frais_doss_6081" (P)GB
        /// <summary>
        /// Declared true and loaded with the "N" test, so only an explicit N clears it.
        /// </summary>
        public static bool achat_calcul_stock = true;  // "achat_calcul_stock" (P)KY
        public static bool achat_utilise_pcb = false;  // "achat_pcb" (P)HF
        /// <summary>
        /// Fed by the row "achat_zone_montant". Unlike the other integers, its load checks the text
        /// with int.TryParse first. A non-numeric value leaves the current level in place instead
        /// of raising an error, while an empty value resets it to 0.
        /// </summary>
        public static int achat_zone_montant_niveau = 0;  // "achat_zone_montant" // (M)AN => transforme en SB

        /// <summary>
        /// Fed by "vente_modif_prix". Declared true, so only an explicit N clears it.
        /// </summary>
        public static bool vente_demande_modif_prix = true; // (P)SY
        /// <summary>
        /// Fed by the row "vente_affiche_2".
        /// </summary>
        public static bool vente_affiche_2_stocks = false;  // (P)SZ
        public static bool vente_affiche_revient_remise = false;   // (P)TA
        /// <summary>
        /// Fed by the row "vente_vide_recherche".
        /// </summary>
        public static bool vente_reinitialise_recherche = false;  // (P)TB
        /// <summary>
        /// Fed by the row "vente_nonger_montant".
        /// </summary>
        public static bool vente_non_gere_montant = false;   // (P)TC
        public static bool vente_coul_mode_r = true;   // (P)TD
        public static bool vente_ecotaxe = true;   //(P)TE 
        /// <summary>
        /// Declared true, yet its load tests for "O" rather than "N". With no row it stays true,
        /// but a row holding anything other than O, an empty value included, sets it false.
        /// </summary>
        public static bool vente_imprim_menu = true;   // (P)TG
        public static bool vente_force_regl_imm = false;   // (P)TH
        public static bool vente_affiche_regl = false;  // (P)TI
        public static bool vente_telcol_cheque = false;  // (P)TJ
        public static bool vente_bloque_prix_inferieur = false; // (P)TK
        public static bool vente_f12_v1 = true;   // (P)TM
        /// <summary>
        /// Declared 4. Its load converts only non-empty text and has no else branch, so an empty
        /// value keeps the current number rather than resetting to 0. Text "6" gives 6, while text
        /// "six" throws and ends the load.
        /// </summary>
        public static int vente_niveau_max_visu_tot_portefeuille = 4; // (P)WQ
        public static bool vente_valide_ligne_1 = false; // (P)WV
        /// <summary>
        /// Declared 0 and loaded like vente_niveau_max_visu_tot_portefeuille, so an empty value
        /// leaves it unchanged.
        /// </summary>
        public static int vente_niveau_max_saisie_mt_carbu = 0;  // (P)WX
        public static bool vente_quest_fusion_sc = false;  // (P)WY
        public static bool vente_ticket_ref = false;  // (P)XA
        public static bool vente_compta_mvt_caisse = false;  // (P)XG
        /// <summary>
        /// Fed by "v_sans_wacom". Declared true, and only an explicit N clears it.
        /// </summary>
        public static bool vente_wacom_sans_signature = true;  // (P)XI
        public static bool vente_wacom_sign_f3 = false; // (P)YC
        public static bool vente_gnr_cli_credit = false;   // (P)XM
        public static bool vente_reglement_client_credit = false;  // (P)YI
        public static bool vente_gnr_a4 = true;   // (P)XP
        public static bool paye_valeur_cp = true; // (P)XS
        public static bool vente_affiche_majo_ticket = true;   // (P)XR
        public static bool vente_cacher_bc_credit = false;  // (P)XU
        public static bool vente_telecollecte_billetage_auto = false; // (P)ZV
        public static bool vente_cumul_qte_meme_produit = false; // (P)ZY
        public static bool vente_ouvre_tiroir_caisse = false;  // (P)AAX
        /// <summary>
        /// Fed by "v_choix_agence". It is separate from choix_agence, which reads the row
        /// "choix_agence", so the two flags can hold different values.
        /// </summary>
        public static bool vente_choix_agence = false; // vente_choix_agence (P)YJ
        public static bool vente_recherche_entree = false; // vente_recherche_entree (P)YK
        /// <summary>
        /// Fed by "v_famille_kdo_client". A non-empty value is converted with Convert.ToInt32, and
        /// an empty one resets it to 0.
        /// </summary>
        public static int vente_famille_cadeau_client = 0; // 'BA'
        /// <summary>
        /// Fed by the row "art_coef_puaht".
        /// </summary>
        public static bool art_coeff_puaht = false;  // (P)TN
        public static bool art_etik_pricer = false; // (P)YX
        public static bool art_etik_stock = false; // (P)YY
        public static bool compta_quest_annee = true; // (P)XB -- Compta Questionn annee
        public static bool compta_individualise_cli = false; // (P)XC
        public static bool fv_solde = false;  // (P)UD
        /// <summary>
        /// Fed by the row "fv_sel_per_wacom".
        /// </summary>
        public static bool fv_selection_periode_wacom = false;  // (P)XG
        public static bool fv_affich_ref_saisie = false;  // (P)XX
        public static bool fv_affich_nom_courant = false;  // (P)AAC
        public static bool fv_affich_code_image = false;  // (P)US
        public static bool fv_pu_rem_facture = false;  // (P)XW
        public static bool faccli_charge_auto = true;  // (P)TR
        public static bool fv_envoi_mail_auto = false;  // (P)AA
        /// <summary>
        /// The four nfr_id fields load alike from rows of the same name. A non-empty value is
        /// converted to an integer and an empty one resets the field to 0, so 0 is both the
        /// declared value and the result of a blank row.
        /// </summary>
        public static int nfr_id_adblue = 0; // code adblue (P)TZ
        public static int nfr_id_gaz12 = 0;
        public static int nfr_id_gaz32 = 0;
        public static int nfr_id_gaz39 = 0;
        /// <summary>
        /// Fed by "cli_verrou_seuil", with the same rule as the nfr_id fields: an empty value gives
        /// 0.
        /// </summary>
        public static int cli_verrou_seuil = 0;
        public static bool cli_voir_compte_desactivé = true;
        public static bool mail_par_defaut = false; // de base = NON
        public static bool choix_agence = false; // de base = NON
        public static bool inv_elem_unite = false;   // (P)AB
        public static bool commande_produit_etat = false;  // (P)AI
        /// <summary>
        /// Fed by "commp_uvc". Declared true, so only an explicit N clears it.
        /// </summary>
        public static bool commande_produit_UVC = true;  // (P)UV   defaut O
        public static bool vente_fidel_tel = true;  // (P)YO
        public static bool fid_force_tel_code = false;  // (P)ZC
        /// <summary>
        /// Fed by the row "v_demande_impr".
        /// </summary>
        public static bool vente_demande_imprimante = false;   // vente_demande_imprimante (P)YS
        public static bool vente_affiche_remarque_client = false;  // (P)ZE
        public static bool vente_confirme_remise_carbu = false;  // (P)ZG
        /// <summary>
        /// This default applies only when the v_mt_remise_carbu row is absent. Any row present
        /// replaces it with its decimal amount or 0.
        /// </summary>
        public static decimal vente_montant_remise_carbu = 8.33M; // (P)ZH
        public static bool vente_affiche_remise_carbu = true;  // (P)ZI
        /// <summary>
        /// Fed by "v_cache_solde_niv". Any non-empty value is parsed, so " 2 " gives 2 because
        /// integer parsing accepts surrounding spaces. An empty value gives 0.
        /// </summary>
        public static int vente_cache_solde_cli_niveau = 0;  // (P)ZJ
        public static bool vente_tacos = false;  // (P)ZK
        public static bool vente_allege_reset = false;  // (P)ZM
        public static bool billetage_remise_banque = false;  // (P)ZX
        public static bool ne_pas_imprimer_ticket_client_fidel = false;  // (P)ZY
        public static bool vente_detail_solde_ticket_client = false;  // (P)AAP
        /// <summary>
        /// Declared true and fed by "c_recharge_ecr" through the "N" test.
        /// </summary>
        public static bool compta_recharge_ecr_visu = true; // de base = OUI
        public static bool fv_lettre_change = false;  // (P)AAB
        public static bool vente_prix_ht = false;  // v_prix_ht (P)AAL
        public static bool ticket_recap_famille = false;  // (P)AAI
        /// <summary>
        /// Fed by the row "v_bloc_sign_wacom", whose name does not follow the field's.
        /// </summary>
        public static bool wac_cache_bouton_valid_tablette = false; // (P)AAQ
        public static bool wac_force_signature = false;  // (P)AAR
        public static bool wac_non_affich_bl_envoi = false;  // (P)AAS
        public static bool wac_recu_regl_fourn = false; // (P)ABI
        public static bool wac_nb = false;
        public static bool wac_reduit = false;
        public static bool controle_sc_edition_pdf = false; // (P)AAT
        public static bool ventes_negatives_auto_controle = false; // (P)AAY
        /// <summary>
        /// Declared 4 and fed by "ag_nb_pose_max_j". An empty value keeps the current number.
        /// </summary>
        public static int ag_nb_pose_max_jour = 4;   // (P)ABA
        public static bool vente_col_prix_majo = false;  // (P)ABB
        public static bool report_libelle = false; // (P)ABC
        /// <summary>
        /// Fed by the row "timer_close", not "timer_close_minutes". An empty value keeps the
        /// current number, and "15" gives 15.
        /// </summary>
        public static int timer_close_minutes = 0;  // (P)ABD
        public static bool controle_non_imprime = false;  // (P)ABE 
        /// <summary>
        /// The only text setting. The trimmed value is stored as it is, so an empty or NULL value
        /// gives "" and " abc " gives "abc".
        /// </summary>
        public static string vente_plage_credit = ""; // (P)ABF
        public static bool vente_gnr_credit_uniquement = false;  // (P)ABG
        public static bool vente_bloque_cli_2_fac = false;  // (P)ABH
        /// <summary>
        /// Declared 7 and fed by "c_nb_caiss_enon_clot". An empty value keeps the current count.
        /// </summary>
        public static int controle_nb_caisse_non_clot = 7;  // (P)ABJ
        /// <summary>
        /// The loader sets this back to true before reading any row, so removing its row restores
        /// true on the next load. No other field is reset that way.
        /// </summary>
        public static bool controle_arret_caisse = true;  // (P)ABK
        /// <summary>
        /// Fed by "ed_pdf_bralezo". This flag, controle_arret_caisse and
        /// controle_art_sensibles_ventes are compared without upper-casing, so a lower-case "o" or
        /// "n" does not count as O or N for them.
        /// </summary>
        public static bool edition_pdf_bralezo = false;  // (P)ABM
        public static bool controle_art_sensibles_ventes = false; // (P)ABU
        /// <summary>
        /// Fed by "v_cli_snack"; an empty value resets it to 0.
        /// </summary>
        public static int vente_client_snack = 0; // (P)ABO
        public static bool regcli_virement = false; // (P)ABP
        /// <summary>
        /// From here on, each string is the exact pd_libelle name a field is loaded from. Matching
        /// is case-sensitive, and only the row's name is trimmed, so changing a string here without
        /// changing the stored row leaves the field at its current value.
        /// </summary>
        private static string st_timer_close = "timer_close";  // (P)ABD
        /// <summary>
        /// This line declares two keys. "achat_zone_montant" feeds achat_zone_montant_niveau, and
        /// "achat_pcb" feeds achat_utilise_pcb.
        /// </summary>
        private static string st_achat_zone_montant_niveau = "achat_zone_montant"; private static string st_achat_utilise_pcb = "achat_pcb";  // (P)HF
        private static string st_achat_stock_maj = "achat_stock_maj"; // "achat_stock_maj" (P)QS
        private static string st_achat_stock_affiche_avant_apres= "achat_stock_avant_ap"; //"achat_stock_affiche_avant_apres" (P)RI
        private static string st_achat_marge = "achat_marge"; // (P)BT
        private static string st_achat_prix_vente = "achat_prix_vente";  // (P)ST
        private static string st_achat_creation_article = "achat_cree_art";  // (P)SO
        private static string st_achat_lettrage_cheq = "achat_lettrage_cheq";  // (P)BE
        private static string st_achat_montant_0 = "achat_montant_0";  // (P)SK
        private static string st_achat_import_frais_doss_6081 = "achat_import_6081";  // (P)GB
        private static string st_achat_calcul_stock= "achat_calcul_stock";  // (P)KY
        private static string st_vente_modif_prix = "vente_modif_prix"; // (P)SY
        private static string st_vente_affiche_2_stocks = "vente_affiche_2";  // (P)SZ
        private static string st_vente_affiche_revient_remise = "vente_revient_remise"; //  (P)TA
        private static string st_vente_reinitialise_recherche = "vente_vide_recherche"; // (P)TB
        private static string st_vente_non_gere_montant = "vente_nonger_montant"; // (P)TC
        private static string st_art_coef_pua= "art_coef_puaht"; // (P)TN
        private static string st_vente_coul_mode_r = "vente_coul_mode_r"; // (P)TD
        private static string st_vente_ecotaxe = "vente_ecotaxe";   // (P)TE
        private static string st_vente_imprim_menu = "vente_imprim_menu"; // (P)TG
        private static string st_compta_annee = "compta_quest_annee"; // (P)XB
        private static string st_vente_force_regl_imm = "vente_force_regl_imm"; // (P)TH
        private static string st_fv_solde = "fv_solde"; // (P)XF
        private static string st_fv_selection_periode_wacom = "fv_sel_per_wacom"; // (P)xG
        private static string st_vente_affiche_regl = "vente_visu_regl"; // (P)TI
        private static string st_vente_telcol_cheque = "vente_telcol_cheque"; //(P)TJ
        private static string st_vente_bloque_prix_inf = "vente_bloq_prix_inf";//  (P)TK
        private static string st_vente_F12_V1 = "vente_F12_V1"; // (P)TM
        private static string st_faccli_charge_auto = "faccli_charge_auto"; // (P)TR
        private static string st_art_charger_tout_art = "art_charger_tout"; // (P)QZ
        private static string st_vente_niveau_max_visu_tot_portefeuille = "v_niv_max_tot_portef"; //(P)WQ
        private static string st_vente_valide_ligne_1 = "v_valide_1"; // (P)WV
        private static string st_vente_niveau_max_saisie_mt_carbu = "v_niv_max_mt_carbu"; // (P)WX
        private static string st_vente_quest_fusion_sc = "v_quest_fusion_sc"; // (P)WY
        private static string st_vente_ticket_ref = "v_ticket_ref"; // (P)XA
        private static string st_vente_compta_mvt = "v_compta_mvt"; // (P)XG
        private static string st_vente_wacom_sans_signature = "v_sans_wacom"; // (P)XI
        private static string st_vente_wacom_sign_f3 = "v_wacom_sign_f3"; //(P)YC
        private static string st_vente_gnr_cli_credit = "v_gnr_credit"; //  (P)XM
        private static string st_vente_reglement_client_credit = "v_reglement_credit"; //  (P)YI
        private static string st_vente_gnr_a4 = "v_gnr_a4"; // (P)XP
        private static string st_paye_valeur_cp = "p_valeur_cp"; // XS
        private static string st_vente_affiche_majo_ticket = "v_aff_majo_ticket"; //  (P)XR
        private static string st_vente_cacher_bc_credit = "v_cacher_bc_credit"; // (P)XU
        private static string st_vente_cumul_qte_meme_produit = "v_cumul_qte_prod"; // (P)ZY
        private static string st_vente_ouvre_tiroir_caisse = "v_ouvre_tiroir"; // (P)AAX
        private static string st_vente_prix_ht = "v_prix_ht"; // v_prix_ht
        /// <summary>
        /// The keys from here are public and not readonly. Other code can read them, and any
        /// assignment to one changes which row the next load reads for its field.
        /// </summary>
        public static string st_vente_choix_agence = "v_choix_agence"; // v_choix_agence
        public static string st_vente_recherche_entree = "v_recherche_entree"; // v_recherche_entree
        public static string st_nfr_id_adblue = "nfr_id_adblue"; // code adblue (P)TZ
        public static string st_nfr_id_gaz12 = "nfr_id_gaz12"; // code gaz12 
        public static string st_nfr_id_gaz32 = "nfr_id_gaz32"; // code gaz32
        public static string st_nfr_id_gaz39 = "nfr_id_gaz39"; // code gaz39
        public static string st_cli_verrou_seuil = "cli_verrou_seuil";
        public static string st_cli_voir_compte_desactive = "cli_voir_inactif";
        public static string st_mail_par_defaut = "mail_par_defaut";
        public static string st_fv_affich_ref_saisie = "fv_affich_ref_saisie"; //  (P)XX
        public static string st_fv_affich_code_image = "fv_affich_code_image"; //  (P)US
        public static string st_fv_pu_rem_facture = "fv_pu_rem_fac"; //  (P)XW
        public static string st_vente_telecollecte_billetage_auto = "v_telcol_auto_bil"; //  (P)ZV
        public static string st_art_longueur_max_ref = "art_long_max_ref";
        public static string st_choix_agence = "choix_agence"; // de base = NON
        public static string st_inv_elem_unite = "inv_unite"; //  (P)AB
        public static string st_commande_produit_etat = "commp_etat"; //  (P)AI
        public static string st_commande_produit_UVC = "commp_uvc"; //  (P)UV
        private static string st_compta_individualise_ecr_cli = "compta_indiv_cli"; //  (P)XC
        private static string st_fv_envoi_mail_auto = "fv_envoi_mail_auto"; //  (P)AA
        private static string st_achat_recherche_ancienne = "ac_rech_ancienne"; // (P)DF
        private static string st_vente_demande_imprimante = "v_demande_impr"; // //vente_demande_imprimante = (P)YS 
        private static string st_art_etik_pricer = "art_etik_pricer";  // (P)YX
        private static string st_art_etik_stock = "art_etik_stock";  // (P)YY
        private static string st_vente_fidel_tel = "vente_fidel_tel";  // (P)YO
        private static string st_fid_force_tel_code = "fid_force_tel_code";  // (P)ZC
        private static string st_vente_affiche_remarque_client = "v_affiche_rem_cli";  // (P)ZE
        private static string st_vente_confirme_remise_carbu = "v_conf_rem_carbu";  // (P)ZG
        private static string st_vente_montant_remise_carbu = "v_mt_remise_carbu";  // (P)ZH
        private static string st_vente_affiche_remise_carbu = "v_aff_rem_carbu";  // (P)ZI
        private static string st_vente_cache_solde_cli_niveau = "v_cache_solde_niv";  // (P)ZJ
        private static string st_fv_affich_nom_courant = "fv_aff_nom_courant";  // (P)AAC
        private static string st_vente_tacos = "v_tacos";  // (P)ZK
        private static string st_billetage_remise_banque = "v_bil_remise_banque"; //(P)ZX
        private static string st_ne_pas_imprimer_ticket_client_fidel = "v_non_impr_fidel";  // (P)ZY
        private static string st_vente_detail_solde_ticket_client = "v_detail_solde_tik";  // (P)AAP
        /// <summary>
        /// Feeds compta_recharge_ecr_visu. The same trailing code is written on
        /// st_v_bloc_sign_wacom, so only the string values tell the two rows apart.
        /// </summary>
        private static string st_compta_recharge_ecr_visu = "c_recharge_ecr";  // (P)AAQ
        private static string st_fv_lettre_change = "fv_lettre_change";  // (P)AAB
        private static string st_vente_allege_reset = "v_allege_reset";  // (P)ZM
        private static string st_ticket_recap_famille = "t_recap_famille";  // (P)AAI
        /// <summary>
        /// Feeds wac_cache_bouton_valid_tablette, a field not named after this key.
        /// </summary>
        private static string st_v_bloc_sign_wacom = "v_bloc_sign_wacom";  // (P)AAQ
        private static string st_wac_force_signature = "wac_force_signature";  // (P)AAR
        private static string st_wac_non_affich_bl_envoi = "wac_non_affich_bl";  // (P)AAS
        private static string st_wac_recu_reglt_fourn = "wac_recu_fourn";  // (P)ABI
        private static string st_wac_nb = "wac_nb";
        private static string st_wac_reduit = "wac_reduit";
        private static string st_controle_sc_edition_pdf = "cont_sc_pdf";  // (P)AAT
        public static string st_cli_centr_411 = "cli_centr_411";  // (P)-BA
        public static string st_ventes_negatives_auto_controle = "v_negatif_auto";  // (P)AAY
        public static string st_ag_nb_pose_max_jour = "ag_nb_pose_max_j";  // (P)ABA
        private static string st_vente_col_prix_majo = "v_col_prix_majo";  // (P)ABB
        private static string st_report_libelle = "mc_report_libelle";  // (P)ABC
        private static string st_controle_non_imprime = "controle_non_imprime"; // (P)ABE
        private static string st_vente_plage_credit = "v_plage_credit"; // (P)ABF
        private static string st_vente_famille_cadeau_client = "v_famille_kdo_client"; // 'BA'
        private static string st_vente_gnr_credit_uniquement = "v_gnr_credit_uniq"; // 'BG'
        private static string st_vente_bloque_cli_2_fac = "v_bloc_cli_2_fac"; // 'bh'
        public static string st_controle_nb_caisse_non_clot = "c_nb_caiss_enon_clot"; // 'bj'
        public static string st_controle_arret_caisse = "c_cont_arret_caisse"; // 'bj'
        public static string st_controle_art_sensibles_ventes = "c_art_sens_vente"; // 'bj'
        public static string st_edition_pdf_bralezo = "ed_pdf_bralezo"; // (P)ABM
        public static string st_vente_client_snack = "v_cli_snack";
        public static string st_regcli_virement = "regcli_virement";
        /// <summary>
        /// Awaits the query, then walks the rows once and updates only the fields whose key appears
        /// among them. It returns no result and does not rethrow what it catches, so a caller
        /// cannot tell a full load from one cut short, except through the dialog. A null
        /// dataService throws inside the try and is reported like any other failure.
        /// </summary>
        public static async Task ChargerParamsDivers(Services.IDataService dataService, IDialogService dialogService)
        {
            try
            {
                // Every column of every row is fetched, but only pd_libelle and pd_valeur are
                // read. With no ORDER BY, the database decides the row order, which matters only
                // when two rows share a name.
                string req = "select * from param_divers";
                // The null argument passes no query parameters. An exception from the query goes
                // straight to the catch below, before any field is touched.
                var datatable = await dataService.QueryDataTableAsync(req, null);
                // Reset before the loop so that a missing c_cont_arret_caisse row gives true on
                // every load, even after an earlier load set it false.
                controle_arret_caisse = true;
                // Each row is tested against every key with separate if statements rather than
                // else-if, so a match does not stop the remaining tests. When two rows carry the
                // same name, the one read last wins.
                foreach (System.Data.DataRow dr in datatable.Rows)
                {
                    // nom-associatif-valeur
                    string libelle = dr["pd_libelle"].ToString().Trim();
                    if (libelle == st_achat_marge)
                    {
                        // Worked case for an "N" test. A stored " n " trims to "n", upper-cases to
                        // "N" and sets false. A stored "NON" is not equal to "N" and sets true.
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") achat_affiche_marge_coeff = false;
                        else achat_affiche_marge_coeff = true;
                    }
                    if (libelle == st_achat_prix_vente)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") achat_affiche_prix_vente = false;
                        else achat_affiche_prix_vente = true;
                    }
                    if (libelle == st_achat_creation_article)
                    {
                        // Worked case for an "O" test. "o" becomes "O" and sets true. "OUI", "1"
                        // or a NULL value, which DBNull turns into "", all set false.
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") achat_creation_article = true;
                        else achat_creation_article = false;
                    }
                    if (libelle == st_vente_modif_prix)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") vente_demande_modif_prix = false;
                        else vente_demande_modif_prix = true;
                    }
                    if (libelle == st_vente_affiche_2_stocks)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_affiche_2_stocks = true;
                        else vente_affiche_2_stocks = false;
                    }
                    if (libelle == st_vente_affiche_revient_remise)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_affiche_revient_remise = true;
                        else vente_affiche_revient_remise = false;
                    }
                    if (libelle == st_vente_reinitialise_recherche)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_reinitialise_recherche = true;
                        else vente_reinitialise_recherche = false;
                    }
                    if (libelle == st_vente_non_gere_montant)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_non_gere_montant = true;
                        else vente_non_gere_montant = false;
                    }
                    if (libelle == st_vente_coul_mode_r)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") vente_coul_mode_r = false;
                        else vente_coul_mode_r = true;
                    }
                    if (libelle == st_vente_bloque_prix_inf)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_bloque_prix_inferieur = true;
                        else vente_bloque_prix_inferieur = false;
                    }
                    if (libelle == st_art_coef_pua)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") art_coeff_puaht = true;
                        else art_coeff_puaht = false;
                    }
                    if (libelle == st_vente_ecotaxe)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") vente_ecotaxe = false;
                        else vente_ecotaxe = true;
                    }
                    if (libelle == st_vente_imprim_menu)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_imprim_menu = true;
                        else vente_imprim_menu = false;
                    }
                    if (libelle == st_vente_force_regl_imm)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_force_regl_imm = true;
                        else vente_force_regl_imm = false;
                    }
                    if (libelle == st_fv_solde)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") fv_solde = true;
                        else fv_solde = false;
                    }
                    if (libelle == st_vente_affiche_regl)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_affiche_regl = true;
                        else vente_affiche_regl = false;
                    }
                    if (libelle == st_vente_telcol_cheque)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_telcol_cheque = true;
                        else vente_telcol_cheque = false;
                    }
                    if (libelle == st_faccli_charge_auto)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") faccli_charge_auto = false;
                        else faccli_charge_auto = true;
                    }
                    if (libelle == st_vente_F12_V1)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") vente_f12_v1 = false;
                        else vente_f12_v1 = true;
                    }
                    if (libelle == st_vente_niveau_max_visu_tot_portefeuille)
                    {
                        // Convert.ToInt32 receives the column value itself. Text "12" gives 12,
                        // while "2.5", "abc" or a number beyond the int range throws; the catch
                        // then shows the error and rows not yet read are skipped. The emptiness
                        // check also covers NULL, since DBNull's text is empty.
                        if (dr["pd_valeur"].ToString().Trim().Length > 0) vente_niveau_max_visu_tot_portefeuille = Convert.ToInt32(dr["pd_valeur"]);
                    }
                    if (libelle == st_vente_niveau_max_saisie_mt_carbu)
                    {
                        // Same conversion. With no else branch, a blank value leaves the previous
                        // number.
                        if (dr["pd_valeur"].ToString().Trim().Length > 0) vente_niveau_max_saisie_mt_carbu = Convert.ToInt32(dr["pd_valeur"]);
                    }
                    if (libelle == st_vente_valide_ligne_1)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_valide_ligne_1 = true;
                        else vente_valide_ligne_1 = false;
                    }
                    if (libelle == st_achat_montant_0)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") achat_montant_0 = true;
                        else achat_montant_0 = false;
                    }
                    if (libelle == st_vente_quest_fusion_sc)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_quest_fusion_sc = true;
                        else vente_quest_fusion_sc = false;
                    }
                    if (libelle == st_vente_ticket_ref)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_ticket_ref = true;
                        else vente_ticket_ref = false;
                    }
                    if (libelle == st_achat_stock_maj)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") achat_stock_maj = true;
                        else achat_stock_maj = false;
                    }
                    if (libelle == st_achat_stock_affiche_avant_apres)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") achat_stock_affiche_avant_apres = true;
                        else achat_stock_affiche_avant_apres = false;
                    }
                    if (libelle == st_vente_compta_mvt)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_compta_mvt_caisse = true;
                        else vente_compta_mvt_caisse = false;
                    }
                    if (libelle == st_vente_wacom_sans_signature)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") vente_wacom_sans_signature = false;
                        else vente_wacom_sans_signature = true;
                    }
                    if (libelle == st_vente_gnr_cli_credit)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_gnr_cli_credit = true;
                        else vente_gnr_cli_credit = false;
                    }
                    if (libelle == st_vente_reglement_client_credit)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_reglement_client_credit = true;
                        else vente_reglement_client_credit = false;
                    }
                    if (libelle == st_fv_selection_periode_wacom)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") fv_selection_periode_wacom = true;
                        else fv_selection_periode_wacom = false;
                    }
                    if (libelle == st_vente_gnr_a4)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") vente_gnr_a4 = false;
                        else vente_gnr_a4 = true;
                    }
                    if (libelle == st_vente_affiche_majo_ticket)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") vente_affiche_majo_ticket = false;
                        else vente_affiche_majo_ticket = true;
                    }
                    if (libelle == st_vente_cacher_bc_credit)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_cacher_bc_credit = true;
                        else vente_cacher_bc_credit = false;
                    }
                    if (libelle == st_nfr_id_adblue)
                    {
                        // Here a blank value writes 0 explicitly, so the field drops back to 0
                        // even after an earlier load stored another id.
                        if (dr["pd_valeur"].ToString().Trim().Length > 0) nfr_id_adblue = Convert.ToInt32(dr["pd_valeur"]);
                        else nfr_id_adblue = 0;
                    }
                    if (libelle == st_nfr_id_gaz12)
                    {
                        if (dr["pd_valeur"].ToString().Trim().Length > 0) nfr_id_gaz12 = Convert.ToInt32(dr["pd_valeur"]);
                        else nfr_id_gaz12 = 0;
                    }
                    if (libelle == st_nfr_id_gaz32)
                    {
                        if (dr["pd_valeur"].ToString().Trim().Length > 0) nfr_id_gaz32 = Convert.ToInt32(dr["pd_valeur"]);
                        else nfr_id_gaz32 = 0;
                    }
                    if (libelle == st_nfr_id_gaz39)
                    {
                        if (dr["pd_valeur"].ToString().Trim().Length > 0) nfr_id_gaz39 = Convert.ToInt32(dr["pd_valeur"]);
                        else nfr_id_gaz39 = 0;
                    }
                    if (libelle == st_vente_wacom_sign_f3)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_wacom_sign_f3 = true;
                        else vente_wacom_sign_f3 = false;
                    }

                    if (libelle == st_cli_verrou_seuil)
                    {
                        if (dr["pd_valeur"].ToString().Trim().Length > 0) cli_verrou_seuil = Convert.ToInt32(dr["pd_valeur"]);
                        else cli_verrou_seuil = 0;
                    }
                    if (libelle == st_achat_import_frais_doss_6081)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") achat_import_frais_doss_6081 = true;
                        else achat_import_frais_doss_6081 = false;
                    }
                    if (libelle == st_fv_affich_ref_saisie)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") fv_affich_ref_saisie = true;
                        else fv_affich_ref_saisie = false;
                    }
                    if (libelle == st_vente_telecollecte_billetage_auto)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_telecollecte_billetage_auto = true;
                        else vente_telecollecte_billetage_auto = false;
                    }
                    if (libelle == st_vente_cumul_qte_meme_produit)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_cumul_qte_meme_produit = true;
                        else vente_cumul_qte_meme_produit = false;
                    }
                    if (libelle == st_choix_agence)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") choix_agence = true;
                        else choix_agence = false;
                    }
                    if (libelle == st_fv_affich_code_image)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") fv_affich_code_image = true;
                        else fv_affich_code_image = false;
                    }
                    if (libelle == st_inv_elem_unite)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") inv_elem_unite = true;
                        else inv_elem_unite = false;
                    }
                    if (libelle == st_commande_produit_etat)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") commande_produit_etat = true;
                        else commande_produit_etat = false;
                    }
                    if (libelle == st_commande_produit_UVC)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") commande_produit_UVC = false;
                        else commande_produit_UVC = true;
                    }
                    if (libelle == st_vente_ouvre_tiroir_caisse)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_ouvre_tiroir_caisse = true;
                        else vente_ouvre_tiroir_caisse = false;
                    }
                    if (libelle == st_compta_individualise_ecr_cli)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") compta_individualise_cli = true;
                        else compta_individualise_cli = false;
                    }
                    if (libelle == st_fv_envoi_mail_auto)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") fv_envoi_mail_auto = true;
                        else fv_envoi_mail_auto = false;
                    }
                    if (libelle == st_fv_pu_rem_facture)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") fv_pu_rem_facture = true;
                        else fv_pu_rem_facture = false;
                    }
                    if (libelle == st_vente_choix_agence)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_choix_agence = true;
                        else vente_choix_agence = false;
                    }
                    if (libelle == st_vente_recherche_entree)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_recherche_entree = true;
                        else vente_recherche_entree = false;
                    }
                    if (libelle == st_achat_recherche_ancienne)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") achat_recherche_ancienne = true;
                        else achat_recherche_ancienne = false;
                    }
                    if (libelle == st_vente_demande_imprimante)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_demande_imprimante = true;
                        else vente_demande_imprimante = false;
                    }
                    if (libelle == st_art_etik_pricer)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") art_etik_pricer = true;
                        else art_etik_pricer = false;
                    }
                    if (libelle == st_art_etik_stock)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") art_etik_stock = true;
                        else art_etik_stock = false;
                    }
                    if (libelle == st_vente_fidel_tel)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") vente_fidel_tel = false;
                        else vente_fidel_tel = true;
                    }
                    if (libelle == st_fid_force_tel_code)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") fid_force_tel_code = true;
                        else fid_force_tel_code = false;
                    }
                    if (libelle == st_vente_affiche_remarque_client)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_affiche_remarque_client = true;
                        else vente_affiche_remarque_client = false;
                    }
                    if (libelle == st_vente_confirme_remise_carbu)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_confirme_remise_carbu = true;
                        else vente_confirme_remise_carbu = false;
                    }
                    // A decimal amount is accepted here, written with a point or a comma. Text that
                    // is not a number makes Convert.ToDecimal throw, which ends the load with the
                    // field still at its previous value. A stored "8" gives 8M. An empty value gives
                    // 0, not the 8.33 default. The ToUpper call does not change the length tested.
                    if (libelle == st_vente_montant_remise_carbu)
                    {
                        // A value holding both separators, such as "1.234,5", becomes "1.234.5"
                        // after the replacement and throws instead of reading as a thousands
                        // figure. Invariant parsing makes the result independent of the server's
                        // culture, so "0,5" gives 0.5M everywhere.
                        if (dr["pd_valeur"].ToString().Trim().ToUpper().Length > 0) vente_montant_remise_carbu = Convert.ToDecimal(dr["pd_valeur"].ToString().Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);
                        else vente_montant_remise_carbu = 0;
                    }
                    if (libelle == st_vente_affiche_remise_carbu)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") vente_affiche_remise_carbu = false;
                        else vente_affiche_remise_carbu = true;
                    }
                    if (libelle == st_vente_cache_solde_cli_niveau)
                    {
                        // The string is passed untrimmed, which still parses because integer
                        // parsing ignores leading and trailing spaces. "-1" would give -1, as no
                        // range is checked.
                        if (dr["pd_valeur"].ToString().Trim().ToUpper().Length > 0) vente_cache_solde_cli_niveau = Convert.ToInt32(dr["pd_valeur"].ToString());
                        else vente_cache_solde_cli_niveau = 0;
                    }
                    if (libelle == st_fv_affich_nom_courant)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") fv_affich_nom_courant = true;
                        else fv_affich_nom_courant = false;
                    }
                    if (libelle == st_vente_tacos)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_tacos = true;
                        else vente_tacos = false;
                    }
                    if (libelle == st_billetage_remise_banque)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") billetage_remise_banque = true;
                        else billetage_remise_banque = false;
                    }
                    if (libelle == st_ne_pas_imprimer_ticket_client_fidel)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") ne_pas_imprimer_ticket_client_fidel = true;
                        else ne_pas_imprimer_ticket_client_fidel = false;
                    }
                    // The position of this block among the others has no effect on the result;
                    // only the order of the rows does.
                    if (libelle == st_achat_calcul_stock)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") achat_calcul_stock = false;
                        else achat_calcul_stock = true;
                    }
                    if (libelle == st_vente_detail_solde_ticket_client)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_detail_solde_ticket_client = true;
                        else vente_detail_solde_ticket_client = false;
                    }
                    if (libelle == st_compta_recharge_ecr_visu)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "N") compta_recharge_ecr_visu = false;
                        else compta_recharge_ecr_visu = true;
                    }
                    if (libelle == st_fv_lettre_change)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") fv_lettre_change = true;
                        else fv_lettre_change = false;
                    }
                    if (libelle == st_vente_allege_reset)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_allege_reset = true;
                        else vente_allege_reset = false;
                    }
                    if (libelle == st_vente_prix_ht)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_prix_ht = true;
                        else vente_prix_ht = false;
                    }
                    if (libelle == st_ticket_recap_famille)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") ticket_recap_famille = true;
                        else ticket_recap_famille = false;
                    }
                    if (libelle == st_v_bloc_sign_wacom)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") wac_cache_bouton_valid_tablette = true;
                        else wac_cache_bouton_valid_tablette = false;
                    }
                    if (libelle == st_wac_force_signature)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") wac_force_signature = true;
                        else wac_force_signature = false;
                    }
                    if (libelle == st_wac_non_affich_bl_envoi)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") wac_non_affich_bl_envoi = true;
                        else wac_non_affich_bl_envoi = false;
                    }
                    if (libelle == st_ventes_negatives_auto_controle)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") ventes_negatives_auto_controle = true;
                        else ventes_negatives_auto_controle = false;
                    }
                    if (libelle == st_ag_nb_pose_max_jour)
                    {
                        // Like the other integers without an else branch, a blank value keeps 4 or
                        // the last loaded number.
                        if (dr["pd_valeur"].ToString().Trim().Length > 0) ag_nb_pose_max_jour = Convert.ToInt32(dr["pd_valeur"]);
                    }
                    if (libelle == st_vente_col_prix_majo)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_col_prix_majo = true;
                        else vente_col_prix_majo = false;
                    }
                    if (libelle == st_report_libelle)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") report_libelle = true;
                        else report_libelle = false;
                    }
                    if (libelle == st_achat_utilise_pcb)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") achat_utilise_pcb = true;
                        else achat_utilise_pcb = false;
                    }
                    if (libelle == st_timer_close)
                    {
                        // A blank value keeps the current minutes, and "30" gives 30.
                        if (dr["pd_valeur"].ToString().Trim().Length > 0) timer_close_minutes = Convert.ToInt32(dr["pd_valeur"]);
                    }
                    if (libelle == st_controle_non_imprime)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") controle_non_imprime = true;
                        else controle_non_imprime = false;
                    }
                    if (libelle == st_achat_zone_montant_niveau)
                    {
                        if (dr["pd_valeur"].ToString().Trim().Length > 0)
                        {
                            // val only receives TryParse's output. The stored number comes from
                            // Convert.ToInt32, which succeeds on text whenever TryParse did, since
                            // both parse integer text in the current culture.
                            int val = 0;
                            // Worked case: "3" sets 3. "3a" or "99999999999" fail TryParse and
                            // leave the level unchanged, without any error.
                            if (int.TryParse(dr["pd_valeur"].ToString(), out val)) achat_zone_montant_niveau = Convert.ToInt32(dr["pd_valeur"]);
                        }
                        else achat_zone_montant_niveau = 0;
                    }
                    if (libelle == st_vente_plage_credit)
                    {
                        // No case change or parsing is applied. Whatever the row holds after
                        // trimming replaces the previous text, even when it is empty.
                        vente_plage_credit = dr["pd_valeur"].ToString().Trim();
                    }
                    if (libelle == st_vente_famille_cadeau_client)
                    {
                        // Converted from the text form of the value: "12" gives 12, and an empty
                        // value gives 0.
                        if (dr["pd_valeur"].ToString().Trim().Length > 0) vente_famille_cadeau_client = Convert.ToInt32(dr["pd_valeur"].ToString());
                        else vente_famille_cadeau_client = 0;
                    }
                    if (libelle == st_vente_gnr_credit_uniquement)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_gnr_credit_uniquement = true;
                        else vente_gnr_credit_uniquement = false;
                    }
                    if (libelle == st_vente_bloque_cli_2_fac)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") vente_bloque_cli_2_fac = true;
                        else vente_bloque_cli_2_fac = false;
                    }
                    if (libelle == st_wac_recu_reglt_fourn)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") wac_recu_regl_fourn = true;
                        else wac_recu_regl_fourn = false;
                    }
                    if (libelle == st_wac_nb)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") wac_nb = true;
                        else wac_nb = false;
                    }
                    if (libelle == st_wac_reduit)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") wac_reduit = true;
                        else wac_reduit = false;
                    }
                    if (libelle == st_controle_sc_edition_pdf)
                    {
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") controle_sc_edition_pdf = true;
                        else controle_sc_edition_pdf = false;
                    }
                    if (libelle == st_controle_nb_caisse_non_clot)
                    {
                        // The comparison with "" tests the same thing as the Length checks used
                        // elsewhere, so a blank value keeps the previous count.
                        if (dr["pd_valeur"].ToString().Trim() != "") controle_nb_caisse_non_clot = Convert.ToInt32(dr["pd_valeur"]);
                    }
                    if (libelle == st_controle_arret_caisse)
                    {
                        // No upper-casing here: "N" sets false, but "n" leaves the flag true.
                        if (dr["pd_valeur"].ToString().Trim() == "N") controle_arret_caisse = false;
                        else controle_arret_caisse = true;
                    }
                    if (libelle == st_edition_pdf_bralezo)
                    {
                        // Only an upper-case "O" sets true; "o" sets false.
                        if (dr["pd_valeur"].ToString().Trim() == "O") edition_pdf_bralezo = true;
                        else edition_pdf_bralezo = false;
                    }
                    if (libelle == st_controle_art_sensibles_ventes)
                    {
                        // Same case-sensitive test as for edition_pdf_bralezo.
                        if (dr["pd_valeur"].ToString().Trim() == "O") controle_art_sensibles_ventes = true;
                        else controle_art_sensibles_ventes = false;
                    }
                    if (libelle == st_vente_client_snack)
                    {
                        // A non-empty value is converted to an integer, so text that is not a
                        // whole number throws and ends the load. An empty value resets the field
                        // to 0.
                        if (dr["pd_valeur"].ToString().Trim().Length>0) vente_client_snack = Convert.ToInt32(dr["pd_valeur"]);
                        else vente_client_snack = 0;
                    }
                    if (libelle == st_regcli_virement)
                    {
                        // Last key tested. Only O, in either case, sets it true.
                        if (dr["pd_valeur"].ToString().Trim().ToUpper() == "O") regcli_virement = true;
                        else regcli_virement = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception's ToString, which holds its type, message and stack trace, is
                // passed as the dialog text under the title "Erreur". Once this call's task
                // completes, the method returns normally. Fields set by rows read before the
                // failure keep their new values, and later rows are not applied.
                await Services.ClassErreur.AfficheErreur(dialogService, "Erreur", ex.ToString());
            }
        }
    }
}
