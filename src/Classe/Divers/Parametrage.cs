/*
 * Loads the application settings from two tables and publishes them through static members shared
 * by all sessions. RecupParametrage reads the parametrage row with the highest param_id into
 * m_parametrage and derives Caisse from its Param_caisse. It then scans param_divers for the row
 * whose pd_id is 86, and sets Cli_centr_411 and Poste_client_centralisateur together from it. Both
 * queries run under one timeout, and any failure is rethrown to the caller. Until the first
 * successful call, the statics keep their defaults: Caisse false, Cli_centr_411 false,
 * Poste_client_centralisateur 41010000.
 */
using BraleZo.Siteweb.Services;
using Microsoft.Data.SqlClient;
using MudBlazor;

namespace BraleZo.Siteweb.Classe.Divers
{
    /// <summary>
    /// Each instance holds one row of the parametrage table as returned by IDataService.QueryAsync,
    /// one property per column. The static members hold process-wide values that RecupParametrage
    /// derives from that row and from param_divers.
    /// </summary>
    public class Parametrage
    {        
        /// <summary>
        /// Shared by every session. A reload replaces it only once the table has been read, so
        /// readers keep the previous settings while a reload is running or after one fails.
        /// </summary>
        public static Parametrage m_parametrage { get; set; }               
        /// <summary>
        /// Static and shared by all sessions. It is recomputed only when RecupParametrage finds a
        /// parametrage row, and it stays false until then.
        /// </summary>
        public static bool Caisse { get; set; }
        public int Param_id { get; set; }
        public DateTime Param_date_application { get; set; }
        public int Param_agence { get; set; }
        public int Param_soc { get; set; }
        public int Param_util { get; set; }
        /// <summary>
        /// RecupParametrage compares this value to "P" exactly, with no trimming and no case
        /// folding, to decide Caisse.
        /// </summary>
        public string? Param_caisse { get; set; }
        public string? Param_sous_caisse { get; set; }
        public string? Param_paye { get; set; }
        public string? Param_compta { get; set; }
        public string? Param_garage { get; set; }
        public string? Param_planning { get; set; }
        public string? Param_ardp { get; set; }
        public string? Param_credit_tiket { get; set; }
        public int Param_qte_neg_caisse { get; set; }
        public string? Param_inventaire_scanne { get; set; }
        public string? Param_etiket_electronique { get; set; }
        public string? Param_code_compte_station { get; set; }
        public int Param_niveau_max_rectif { get; set; }
        public int Param_rappel_jaugeage { get; set; }
        public int Param_rectif_stk_carbu { get; set; }
        public int Param_modif_index_carbu { get; set; }
        public string? Param_index_litrage { get; set; }
        public string? Param_gel_pompe { get; set; }
        public string? Param_raz_index { get; set; }
        public string? Param_vet_ref_auto { get; set; }
        public string? Param_location_veh { get; set; }
        public string? Param_message_tiket { get; set; }
        public int Param_niv_histo_achats { get; set; }
        public string? Param_chauffeur { get; set; }
        public string? Param_force_montant { get; set; }
        public int Param_compte_soc_max { get; set; }
        public decimal Param_commission_pompiste { get; set; }
        public string? Param_edit_confirm { get; set; }
        public string? Param_date_liv_bl { get; set; }
        public string? Param_kheops { get; set; }
        public string? Param_affiche_remise { get; set; }
        public int Param_vente_kdo { get; set; }
        public int Param_delai_fac { get; set; }
        public int Param_period_fac { get; set; }
        public int Param_cli_divers { get; set; }
        public decimal Param_redev_carbu { get; set; }
        public int Param_point_cli_fidel { get; set; }
        public int Param_jour_bloque_credit { get; set; }
        public string? Param_cadencier { get; set; }
        public int Param_echap_caisse { get; set; }
        public string? Param_option_telecollecte { get; set; }
        public string? Param_option_prorata_tva { get; set; }
        public int Param_affich_qte_caisse { get; set; }
        public string? Param_gm_vending { get; set; }
        public int Param_afacturage { get; set; }
        public int Param_id_ardp { get; set; }
        public int Param_comm_ardp { get; set; }
        public string? Param_lecteur_sauvegarde { get; set; }
        public int Param_tiket_auto { get; set; }
        public string? Param_nb_transaction_carbu { get; set; }
        public string? Param_facturation_immediate { get; set; }
        public string? Param_reglement { get; set; }
        public string? Param_multi_stock_vente { get; set; }
        public int Param_stock_depot { get; set; }
        public string? Param_prix_client_credit { get; set; }
        
        public string? Param_stock_caisse { get; set; }
        public string? Param_detail_mvt_portefeuille { get; set; }
        public int Param_stock_sav { get; set; }
        public int Param_compte_ecosysteme { get; set; }
        public string? Param_num_bl_libre { get; set; }
        public string? Param_vendeur { get; set; }
        public int Param_saisie_apres_controle { get; set; }
        public string? Param_choix_agence { get; set; }
        public string? Param_une_sous_caisse { get; set; }
        public string? Param_impression_caisse_pdf { get; set; }
        public string? Param_tiket_toute_vente { get; set; }
        public string? Param_mess_ouverture { get; set; }
        public string? Param_edit_caisse_ticket { get; set; }
        public string? Param_fond_de_caisse { get; set; }
        public string? Param_affiche_remise_caisse { get; set; }
        public int Param_niveau_total_vente { get; set; }
        /// <summary>
        /// Static and shared. It changes only when param_divers has a row with pd_id 86, and it is
        /// always set in step with Cli_centr_411: 41110000 when that flag is true, 41010000 when it
        /// is false.
        /// </summary>
        public static int Poste_client_centralisateur { get; set; } = 41010000;
        /// <summary>
        /// Always written together with Poste_client_centralisateur in the same branch, so the two
        /// never disagree after a load.
        /// </summary>
        public static bool Cli_centr_411 { get; set; } = false;
        public string? Param_edit_bl_A4 { get; set; }
        public int Param_vendeur_comptoir { get; set; }        
        public string? Param_edit_recu { get; set; }
        public string? Param_cli_repertoire { get; set; }
        public string? Param_art_id_libre { get; set; }
        public string? Param_cheq_echeance_billetage {  get; set; }        
        public string? Param_demande_fidele { get; set; }
        public string? Param_affiche_raison_siret { get; set; }
        public string? Param_credit_solde_mois { get; set; }
        public string? Param_fac_non_recap_bl { get; set; }
        public int Param_fourn_reassort { get; set; }
        public string? Param_ouvre_tiroir_tte_vente { get; set; }
        public string? Param_sens_banque { get; set; }
        public string? Param_ticket_compte_soc_auto { get; set; }
        public string? Param_cpt_soc_neg { get; set; }
        public string? Param_ajout_ch_billetage { get; set; }
        public int Param_compte_ecomeuble { get; set; }
        public int Param_bloc_vente_negatif { get; set; }
        public int Param_sa_caisse { get; set; }
        public int Param_pas_modif_ss_caisse { get; set; }
        public string? Param_presente_controle_bl_par_bon { get; set; }
        public string? Param_controle_fond_de_caisse { get; set; }
        public string? Param_ed_1_page_controle { get; set; }
        public int Param_stock_affich_saisie_fac { get; set;}
        public string? Param_stat_caisse_meme_jour { get; set; }
        public string? Param_paye_ordre_arrivee { get; set; }
        public string? Param_compta_exo_courant { get; set; }
        public string? Param_fac_caisse { get; set; }
        public string? Param_force_cheque_echeance { get; set; }
        public string? Param_edit_ticket_carbu { get; set;}
        public string? Param_un_seul_controle { get; set; }
        public string? Param_achat_caisse { get; set; }
        public int Param_non_corrige_sc { get; set; }
        public string? Param_pompe_vendeur { get; set; }
        public string? Param_geko { get; set; }
        public string? Param_visu_prod_echap { get; set; }
        public int Param_rappel_echeancier { get; set; }
        public string? Param_appel_client_V1 { get; set; }
        public string? Param_billetage_auto { get; set; }
        public string? Param_arret_control { get; set; }
        public string? Param_date_limite { get; set; }
        public string? Param_menu_V1 { get; set; }
        public string? Param_nb_visiteurs { get; set; }
        public string? Param_comm_vendeur_encaiss { get; set; }
        public int Param_long_lib { get; set; }
        public string? Param_fac_ref_bl { get; set; }
        public string? Param_fac_escompte { get; set; }
        public int Param_long_colref { get; set; }
        public int Param_jour_portefeuille { get; set; }
        public string? Param_multiregl_classique { get; set; }
        public int Param_montant_min_impr { get; set; }
        public string? Param_affiche_salarie_repertoire { get; set; }
        public string? Param_recherche_vente_ancien { get; set; }
        public string? Param_caisse_deportee { get; set; }
        public string? Param_montant_caisse { get; set; }
        public string? Param_num_fac_libre { get; set; }
        public string? Param_sans_report { get; set; }
        public string? Param_wacom { get; set; }
        public string? Param_import_isis { get; set; }
        public int Param_id_article_inconnu { get; set; }
        public string? Param_bd_docs { get; set; }

        // Méthodes
        public static async Task<Parametrage?> RecupParametrage(IDataService dataService, IDialogService dialogService)
        {
            // Stays null and is returned as null when the query result is null or the table is
            // empty; param_divers is still read in both cases.
            Parametrage? parametrage = null;
            try
            {
                // The descending order together with FirstOrDefault picks the row with the largest
                // param_id. For example, with ids 1, 2 and 5 the row with id 5 is used and the
                // others are ignored.
                string requete = " select * from parametrage order by param_id desc";
                // A single token source serves both queries and its countdown starts here, so
                // Constantes.m_timeOut_requete bounds the two queries together, not each query
                // separately.
                var m_cancellationToken = new CancellationTokenSource();
                m_cancellationToken.CancelAfter(TimeSpan.FromSeconds(Constantes.m_timeOut_requete));
                var lesParametrage = await dataService.QueryAsync<Parametrage?>(requete, m_cancellationToken.Token, null);
                // A null result leaves m_parametrage and Caisse exactly as they were, since
                // neither is assigned on this path.
                if (lesParametrage != null)
                {
                    m_parametrage = parametrage = lesParametrage.FirstOrDefault();
                    // With an empty parametrage table, m_parametrage becomes null, Caisse keeps its
                    // previous value, and param_divers is still read.
                    if (parametrage != null)
                    {
                        // Only the exact string "P" gives false. "p", "P " and null all fall to
                        // the else branch and give Caisse true.
                        if (parametrage.Param_caisse == "P")
                        {
                            Parametrage.Caisse = false;
                        }
                        else
                        {
                            Parametrage.Caisse = true;
                        }
                    }
                }
                // Rows come in ascending pd_id order. If several rows carry pd_id 86, each one
                // overwrites the flags in turn and the last one wins.
                requete = " select * from param_divers order by pd_id asc ";
                System.Data.DataTable? lesParamDivers = await dataService.QueryDataTableAsync(requete, m_cancellationToken.Token, null);
                if (lesParamDivers != null)
                {
                    foreach (System.Data.DataRow pd_row in lesParamDivers.Rows)
                    {
                        string pd_libelle = pd_row["pd_libelle"].ToString().Trim();
                        // Convert.ToInt32 throws on DBNull or non-numeric text. That exception
                        // reaches the caller after m_parametrage has already been replaced by this
                        // call.
                        int pd_id = Convert.ToInt32(pd_row["pd_id"]);
                        
                        if (pd_id == 86)
                        {
                            // After Trim and ToUpper, "o" and " O " both match. A DBNull value
                            // becomes an empty string and takes the else branch, which resets the
                            // defaults.
                            if (pd_row["pd_valeur"].ToString().Trim().ToUpper() == "O")
                            {
                                Cli_centr_411 = true;
                                Poste_client_centralisateur = 41110000;
                            }
                            else
                            {
                                Cli_centr_411 = false;
                                Poste_client_centralisateur = 41010000;
                            }
                        }
                    }
                }
               
                // The returned object is the same instance now stored in m_parametrage, so changes
                // made through either reference are seen by all sessions.
                return parametrage;

            }
            catch (Exception ex)
            {
                // Any error propagates to the caller; m_parametrage keeps the last settings read.
                throw ex;
            }
        }

       
    }
}
