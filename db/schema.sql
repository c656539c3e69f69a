-- BraleZo site web: database schema (T-SQL, SQL Server).
-- Every table the code in src/ reads or writes, with the columns it names or maps through
-- Dapper classes (src/Classe/**). Column names are lower case, as the SQL writes them.
-- Keys that the code computes itself (max + 1) are plain columns; IDENTITY is used where the
-- code never supplies the key. Columns named *_id with IDENTITY on tables that have no key in
-- the code are surrogate keys that no statement names.
-- Run on an empty database. Batches are separated by GO.

-- util_pass holds Constantes.Coder_mdp(password). util_niveau is a Constantes.UTILISATEUR_ROLE value (0 = ADMIN ... 5 = CAISSIER); it is read into a non-nullable Int16.
CREATE TABLE [dbo].[utilisateur] (
    util_id smallint NOT NULL,
    util_login nvarchar(30) NOT NULL,
    util_pass nvarchar(50),
    util_niveau smallint NOT NULL,
    util_token nvarchar(100),
    util_coul2 int,
    PRIMARY KEY (util_id)
);
GO

-- util_site_id = utilisateur.util_id. util_cle is compared with the whole content of the key file chosen on the login page.
CREATE TABLE [dbo].[utilisateur_siteweb] (
    util_site_id smallint NOT NULL,
    util_coul2 int,
    util_coul2_texte int,
    util_cle nvarchar(100),
    PRIMARY KEY (util_site_id)
);
GO

-- Must hold exactly one row: DataService runs UPDATE TOP (1) util_cour SET uc_id = @util_id before every write.
CREATE TABLE [dbo].[util_cour] (
    uc_id smallint
);
GO

-- Account ranges a user may see (duc_id = user id). No row = no restriction.
CREATE TABLE [dbo].[droit_util_compta] (
    duc_id int NOT NULL,
    duc_cpt_debut int NOT NULL,
    duc_cpt_fin int NOT NULL,
    PRIMARY KEY (duc_id, duc_cpt_debut)
);
GO

-- One row per user (ua_util = user id; the class declares it bool). No row for a user = no restriction (AccesRequirementHandler).
CREATE TABLE [dbo].[util_acces] (
    ua_util smallint NOT NULL,
    ua_caisse bit NOT NULL DEFAULT (0),
    ua_caisse_jour bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_vente bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_vente_echap bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_vente_fiche_article bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_vente_remise bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_mvt_caisse bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_mvt_caisse_cli bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_mvt_caisse_fourn bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_mvt_caisse_portefeuille bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_mvt_caisse_cheq_impaye bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_mvt_caisse_es_deb_cred bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_mvt_caisse_loto bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_vente_devis bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_vente_cpt_societe bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_vente_affich_qte_neg bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_vente_affic_qte bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_vente_forcer_montant bit NOT NULL DEFAULT (0),
    ua_caisse_jour_saisie_vente_affiche_stock_menu_vente bit NOT NULL DEFAULT (0),
    ua_caisse_jour_visualisation bit NOT NULL DEFAULT (0),
    ua_caisse_jour_visualisation_outils bit NOT NULL DEFAULT (0),
    ua_caisse_jour_visualisation_outils_sous_caisse bit NOT NULL DEFAULT (0),
    ua_caisse_jour_visualisation_outils_contrepasse bit NOT NULL DEFAULT (0),
    ua_caisse_jour_visualisation_outils_imprimer bit NOT NULL DEFAULT (0),
    ua_caisse_jour_visualisation_outils_excel bit NOT NULL DEFAULT (0),
    ua_caisse_jour_visualisation_outils_colonnes bit NOT NULL DEFAULT (0),
    ua_caisse_jour_visualisation_outils_mode_reglement bit NOT NULL DEFAULT (0),
    ua_caisse_stat bit NOT NULL DEFAULT (0),
    ua_caisse_stat_affichage_colonnes bit NOT NULL DEFAULT (0),
    ua_caisse_jour_stk_ventes bit NOT NULL DEFAULT (0),
    ua_caisse_jour_arret bit NOT NULL DEFAULT (0),
    ua_caisse_non_clot bit NOT NULL DEFAULT (0),
    ua_caisse_non_clot_controle bit NOT NULL DEFAULT (0),
    ua_caisse_non_clot_cloture bit NOT NULL DEFAULT (0),
    ua_caisse_chiffres bit NOT NULL DEFAULT (0),
    ua_caisse_chiffres_caisses bit NOT NULL DEFAULT (0),
    ua_caisse_chiffres_caisses_reedition bit NOT NULL DEFAULT (0),
    ua_caisse_chiffres_caisses_lignes bit NOT NULL DEFAULT (0),
    ua_caisse_chiffres_caisses_stats bit NOT NULL DEFAULT (0),
    ua_caisse_chiffres_ventes bit NOT NULL DEFAULT (0),
    ua_caisse_chiffres_reglements bit NOT NULL DEFAULT (0),
    ua_caisse_chiffres_versements bit NOT NULL DEFAULT (0),
    ua_stock bit NOT NULL DEFAULT (0),
    ua_articles bit NOT NULL DEFAULT (0),
    ua_articles_fiche bit NOT NULL DEFAULT (0),
    ua_articles_fiche_nvo bit NOT NULL DEFAULT (0),
    ua_articles_fiche_modif bit NOT NULL DEFAULT (0),
    ua_articles_fiche_infos bit NOT NULL DEFAULT (0),
    ua_articles_fiche_infos_histo_achats bit NOT NULL DEFAULT (0),
    ua_articles_fiche_infos_justif bit NOT NULL DEFAULT (0),
    ua_articles_fiche_infos_rectif bit NOT NULL DEFAULT (0),
    ua_articles_fiche_infos_rectif_nvo bit NOT NULL DEFAULT (0),
    ua_articles_fiche_infos_stats bit NOT NULL DEFAULT (0),
    ua_articles_fiche_outils bit NOT NULL DEFAULT (0),
    ua_famille bit NOT NULL DEFAULT (0),
    ua_famille_nvo bit NOT NULL DEFAULT (0),
    ua_famille_modif bit NOT NULL DEFAULT (0),
    ua_analyse_prix bit NOT NULL DEFAULT (0),
    ua_etiquettes bit NOT NULL DEFAULT (0),
    ua_etiquettes_modele bit NOT NULL DEFAULT (0),
    ua_etiquettes_prix bit NOT NULL DEFAULT (0),
    ua_groupes bit NOT NULL DEFAULT (0),
    ua_rayonnage bit NOT NULL DEFAULT (0),
    ua_stock_stock bit NOT NULL DEFAULT (0),
    ua_stock_stock_entree bit NOT NULL DEFAULT (0),
    ua_stock_stock_entree_modif_achat bit NOT NULL DEFAULT (0),
    ua_stock_stock_entree_modif_vente bit NOT NULL DEFAULT (0),
    ua_stock_stock_inventaire bit NOT NULL DEFAULT (0),
    ua_stock_stock_etat_stock bit NOT NULL DEFAULT (0),
    ua_stock_carbu bit NOT NULL DEFAULT (0),
    ua_stock_carbu_jaugeage bit NOT NULL DEFAULT (0),
    ua_stock_carbu_jaugeage_nvo bit NOT NULL DEFAULT (0),
    ua_stock_carbu_jaugeage_suppr bit NOT NULL DEFAULT (0),
    ua_stock_carbu_remise_cuve bit NOT NULL DEFAULT (0),
    ua_stock_carbu_remise_nvo bit NOT NULL DEFAULT (0),
    ua_stock_carbu_gestion bit NOT NULL DEFAULT (0),
    ua_stock_carbu_irl bit NOT NULL DEFAULT (0),
    ua_stock_carbu_registre bit NOT NULL DEFAULT (0),
    ua_stock_carbu_achats bit NOT NULL DEFAULT (0),
    ua_stock_carbu_maj bit NOT NULL DEFAULT (0),
    ua_stock_fournisseurs bit NOT NULL DEFAULT (0),
    ua_stock_fournisseurs_fiche bit NOT NULL DEFAULT (0),
    ua_stock_fournisseurs_fiche_nvo bit NOT NULL DEFAULT (0),
    ua_stock_fournisseurs_fiche_modif bit NOT NULL DEFAULT (0),
    ua_stock_fournisseurs_cpte bit NOT NULL DEFAULT (0),
    ua_stock_fournisseurs_reglement bit NOT NULL DEFAULT (0),
    ua_stock_fournisseurs_liste_cred bit NOT NULL DEFAULT (0),
    ua_clients bit NOT NULL DEFAULT (0),
    ua_clients_facturation bit NOT NULL DEFAULT (0),
    ua_clients_facturation_edition bit NOT NULL DEFAULT (0),
    ua_clients_facturation_controle bit NOT NULL DEFAULT (0),
    ua_clients_facturation_controle_facture_tous bit NOT NULL DEFAULT (0),
    ua_clients_facturation_controle_changer_cli bit NOT NULL DEFAULT (0),
    ua_clients_facturation_controle_facture_selection bit NOT NULL DEFAULT (0),
    ua_clients_facturation_controle_imprimer bit NOT NULL DEFAULT (0),
    ua_clients_gestion bit NOT NULL DEFAULT (0),
    ua_clients_gestion_fiche bit NOT NULL DEFAULT (0),
    ua_clients_gestion_fiche_nvo bit NOT NULL DEFAULT (0),
    PRIMARY KEY (ua_util)
);
GO

-- journal_conn_id is a surrogate key that the code never names.
CREATE TABLE [dbo].[journal_connexion_siteweb] (
    journal_conn_id int IDENTITY(1,1) NOT NULL,
    journal_conn_util_id smallint,
    journal_conn_date datetime,
    journal_conn_connexion nvarchar(1),
    journal_conn_index_session int,
    PRIMARY KEY (journal_conn_id)
);
GO

CREATE TABLE [dbo].[societe] (
    soc_id smallint NOT NULL,
    soc_nom_courant nvarchar(100),
    soc_adresse1 nvarchar(100),
    soc_adresse2 nvarchar(100),
    soc_cpost int,
    soc_bdis nvarchar(100),
    soc_tel nvarchar(100),
    soc_gsm nvarchar(100),
    soc_fax nvarchar(100),
    soc_email nvarchar(100),
    soc_raison_sociale nvarchar(100),
    soc_forme_juridique nvarchar(100),
    soc_capital decimal(18,2),
    soc_siret nvarchar(100),
    soc_registre_com nvarchar(100),
    soc_gerant nvarchar(100),
    soc_gerant_mandataire nvarchar(100),
    soc_date_creation datetime,
    soc_code_courant int,
    soc_code_suivant int,
    soc_opt nvarchar(100),
    soc_tentatives smallint,
    soc_prorata_tva decimal(9,4),
    soc_verrou datetime,
    soc_date_situation datetime,
    soc_type_societe nvarchar(100),
    soc_petrolier nvarchar(100),
    soc_site_internet nvarchar(100),
    soc_numero_tva nvarchar(100),
    soc_ajoute_0_fac_achat nvarchar(1),
    soc_logo_societe varbinary(max),
    PRIMARY KEY (soc_id)
);
GO

-- The code keeps the row with the highest param_id. param_sans_report is upper-cased without a null check.
CREATE TABLE [dbo].[parametrage] (
    param_id int NOT NULL,
    param_date_application datetime,
    param_agence int,
    param_soc int,
    param_util int,
    param_caisse nvarchar(1),
    param_sous_caisse nvarchar(255),
    param_paye nvarchar(255),
    param_compta nvarchar(255),
    param_garage nvarchar(255),
    param_planning nvarchar(255),
    param_ardp nvarchar(255),
    param_credit_tiket nvarchar(255),
    param_qte_neg_caisse int,
    param_inventaire_scanne nvarchar(255),
    param_etiket_electronique nvarchar(255),
    param_code_compte_station nvarchar(255),
    param_niveau_max_rectif int,
    param_rappel_jaugeage int,
    param_rectif_stk_carbu int,
    param_modif_index_carbu int,
    param_index_litrage nvarchar(255),
    param_gel_pompe nvarchar(255),
    param_raz_index nvarchar(255),
    param_vet_ref_auto nvarchar(255),
    param_location_veh nvarchar(255),
    param_message_tiket nvarchar(255),
    param_niv_histo_achats int,
    param_chauffeur nvarchar(255),
    param_force_montant nvarchar(255),
    param_compte_soc_max int,
    param_commission_pompiste decimal(18,4),
    param_edit_confirm nvarchar(255),
    param_date_liv_bl nvarchar(255),
    param_kheops nvarchar(255),
    param_affiche_remise nvarchar(255),
    param_vente_kdo int,
    param_delai_fac int,
    param_period_fac int,
    param_cli_divers int,
    param_redev_carbu decimal(18,4),
    param_point_cli_fidel int,
    param_jour_bloque_credit int,
    param_cadencier nvarchar(255),
    param_echap_caisse int,
    param_option_telecollecte nvarchar(255),
    param_option_prorata_tva nvarchar(255),
    param_affich_qte_caisse int,
    param_gm_vending nvarchar(255),
    param_afacturage int,
    param_id_ardp int,
    param_comm_ardp int,
    param_lecteur_sauvegarde nvarchar(255),
    param_tiket_auto int,
    param_nb_transaction_carbu nvarchar(255),
    param_facturation_immediate nvarchar(255),
    param_reglement nvarchar(255),
    param_multi_stock_vente nvarchar(255),
    param_stock_depot int,
    param_prix_client_credit nvarchar(255),
    param_stock_caisse nvarchar(255),
    param_detail_mvt_portefeuille nvarchar(255),
    param_stock_sav int,
    param_compte_ecosysteme int,
    param_num_bl_libre nvarchar(255),
    param_vendeur nvarchar(255),
    param_saisie_apres_controle int,
    param_choix_agence nvarchar(255),
    param_une_sous_caisse nvarchar(255),
    param_impression_caisse_pdf nvarchar(255),
    param_tiket_toute_vente nvarchar(255),
    param_mess_ouverture nvarchar(255),
    param_edit_caisse_ticket nvarchar(255),
    param_fond_de_caisse nvarchar(255),
    param_affiche_remise_caisse nvarchar(255),
    param_niveau_total_vente int,
    param_edit_bl_a4 nvarchar(255),
    param_vendeur_comptoir int,
    param_edit_recu nvarchar(255),
    param_cli_repertoire nvarchar(255),
    param_art_id_libre nvarchar(255),
    param_cheq_echeance_billetage nvarchar(255),
    param_demande_fidele nvarchar(255),
    param_affiche_raison_siret nvarchar(255),
    param_credit_solde_mois nvarchar(255),
    param_fac_non_recap_bl nvarchar(255),
    param_fourn_reassort int,
    param_ouvre_tiroir_tte_vente nvarchar(255),
    param_sens_banque nvarchar(255),
    param_ticket_compte_soc_auto nvarchar(255),
    param_cpt_soc_neg nvarchar(255),
    param_ajout_ch_billetage nvarchar(255),
    param_compte_ecomeuble int,
    param_bloc_vente_negatif int,
    param_sa_caisse int,
    param_pas_modif_ss_caisse int,
    param_presente_controle_bl_par_bon nvarchar(255),
    param_controle_fond_de_caisse nvarchar(255),
    param_ed_1_page_controle nvarchar(255),
    param_stock_affich_saisie_fac int,
    param_stat_caisse_meme_jour nvarchar(255),
    param_paye_ordre_arrivee nvarchar(255),
    param_compta_exo_courant nvarchar(255),
    param_fac_caisse nvarchar(255),
    param_force_cheque_echeance nvarchar(255),
    param_edit_ticket_carbu nvarchar(255),
    param_un_seul_controle nvarchar(255),
    param_achat_caisse nvarchar(255),
    param_non_corrige_sc int,
    param_pompe_vendeur nvarchar(255),
    param_geko nvarchar(255),
    param_visu_prod_echap nvarchar(255),
    param_rappel_echeancier int,
    param_appel_client_v1 nvarchar(255),
    param_billetage_auto nvarchar(255),
    param_arret_control nvarchar(255),
    param_date_limite nvarchar(255),
    param_menu_v1 nvarchar(255),
    param_nb_visiteurs nvarchar(255),
    param_comm_vendeur_encaiss nvarchar(255),
    param_long_lib int,
    param_fac_ref_bl nvarchar(255),
    param_fac_escompte nvarchar(255),
    param_long_colref int,
    param_jour_portefeuille int,
    param_multiregl_classique nvarchar(255),
    param_montant_min_impr int,
    param_affiche_salarie_repertoire nvarchar(255),
    param_recherche_vente_ancien nvarchar(255),
    param_caisse_deportee nvarchar(255),
    param_montant_caisse nvarchar(255),
    param_num_fac_libre nvarchar(255),
    param_sans_report nvarchar(1) NOT NULL DEFAULT ('N'),
    param_wacom nvarchar(255),
    param_import_isis nvarchar(255),
    param_id_article_inconnu int,
    param_bd_docs nvarchar(255),
    PRIMARY KEY (param_id)
);
GO

CREATE TABLE [dbo].[param_divers] (
    pd_id int NOT NULL,
    pd_libelle nvarchar(50),
    pd_valeur nvarchar(50),
    PRIMARY KEY (pd_id)
);
GO

-- if_port is text: EmailService assigns it to a string and parses it. Only the first row is read; if_id is a surrogate key.
CREATE TABLE [dbo].[infos_mail] (
    if_id int IDENTITY(1,1) NOT NULL,
    if_adresse nvarchar(100),
    if_smtp nvarchar(100),
    if_port nvarchar(10),
    if_mdp nvarchar(100),
    if_ssl nvarchar(5),
    if_copie_cachee bit,
    PRIMARY KEY (if_id)
);
GO

CREATE TABLE [dbo].[periodicite_decl] (
    pd_tva nvarchar(1) NOT NULL,
    PRIMARY KEY (pd_tva)
);
GO

CREATE TABLE [dbo].[compteur] (
    c_poste int NOT NULL,
    c_num_ticket bigint,
    c_signature_ticket nvarchar(500),
    c_num_vente bigint,
    c_signature_vente nvarchar(500),
    c_num_reglement bigint,
    c_signature_reglement nvarchar(500),
    c_num_encaissement bigint,
    c_signature_encaissement nvarchar(500),
    PRIMARY KEY (c_poste)
);
GO

-- ec_id is the year. ec_cloture: NULL = open (one open year expected), O = closed.
CREATE TABLE [dbo].[exercice_comptable] (
    ec_id smallint NOT NULL,
    ec_soc smallint,
    ec_debut datetime NOT NULL,
    ec_fin datetime NOT NULL,
    ec_prorata_tva decimal(9,4),
    ec_cloture nvarchar(1),
    PRIMARY KEY (ec_id)
);
GO

-- Exactly these 3 columns in this order: PageDeclarationTVA inserts without a column list.
CREATE TABLE [dbo].[plan_comptable] (
    pc_poste int NOT NULL,
    pc_intitule nvarchar(100),
    pc_actif nvarchar(1),
    PRIMARY KEY (pc_poste)
);
GO

CREATE TABLE [dbo].[journal_comptable] (
    jc_code nvarchar(5) NOT NULL,
    jc_intitule nvarchar(50),
    jc_actif nvarchar(1),
    PRIMARY KEY (jc_code)
);
GO

-- ec_export and ec_export_serveur are only tested with IS NULL; datetime is a guess.
CREATE TABLE [dbo].[ecriture_comptable] (
    ec_id bigint IDENTITY(1,1) NOT NULL,
    ec_poste int,
    ec_date_ecr datetime,
    ec_journal nvarchar(5),
    ec_code_ana nvarchar(20),
    ec_libelle nvarchar(100),
    ec_ref nvarchar(30),
    ec_montant decimal(18,2) NOT NULL DEFAULT (0),
    ec_deb_cred nvarchar(1),
    ec_lettrage nvarchar(10),
    ec_date_let datetime,
    ec_util smallint,
    ec_date_util datetime,
    ec_exo_cpt smallint,
    ec_ag int,
    ec_lt nvarchar(1),
    ec_date_valid datetime,
    ec_num_ecr int,
    ec_date_piece datetime,
    ec_origine nvarchar(10),
    ec_export datetime,
    ec_export_serveur datetime,
    PRIMARY KEY (ec_id)
);
GO

CREATE TABLE [dbo].[ecriture_client] (
    ec_id bigint IDENTITY(1,1) NOT NULL,
    ec_client int,
    ec_date_ecr datetime,
    ec_journal nvarchar(5),
    ec_code_ana nvarchar(20),
    ec_libelle nvarchar(100),
    ec_ref nvarchar(30),
    ec_montant decimal(18,2) NOT NULL DEFAULT (0),
    ec_deb_cred nvarchar(1),
    ec_lettrage nvarchar(10),
    ec_date_let datetime,
    ec_util smallint,
    ec_date_util datetime,
    ec_exo_cpt smallint,
    ec_ag int,
    ec_lt nvarchar(1),
    ec_date_valid datetime,
    ec_origine nvarchar(10),
    ec_export datetime,
    PRIMARY KEY (ec_id)
);
GO

-- tva_taux stays decimal: the SQL divides tva_taux/100.
CREATE TABLE [dbo].[tva] (
    tva_id int NOT NULL,
    tva_taux decimal(5,2) NOT NULL DEFAULT (0),
    tva_libelle nvarchar(30),
    tva_code_decl nvarchar(10),
    PRIMARY KEY (tva_id)
);
GO

-- dt_ligne_id is a surrogate key the code never names: PageDeclarationTVA may store the same (dt_date, dt_taux_tva) more than once.
CREATE TABLE [dbo].[decl_tva] (
    dt_ligne_id int IDENTITY(1,1) NOT NULL,
    dt_date datetime NOT NULL,
    dt_taux_tva int NOT NULL,
    dt_base_ht decimal(18,2),
    dt_tva decimal(18,2),
    PRIMARY KEY (dt_ligne_id)
);
GO

-- Exactly one column: PageDeclarationTVA inserts without a column list.
CREATE TABLE [dbo].[compte_tva_decl] (
    ctva_num int NOT NULL,
    PRIMARY KEY (ctva_num)
);
GO

-- immo_code repeats across fiscal years (immo_exo_cpt), so immo_id is a surrogate key the code never names.
CREATE TABLE [dbo].[immobilisation] (
    immo_id int IDENTITY(1,1) NOT NULL,
    immo_code nvarchar(20) NOT NULL,
    immo_libelle_immo nvarchar(100),
    immo_famille int,
    immo_date_acquis datetime,
    immo_valeur_achat_ttc decimal(18,2),
    immo_valeur_a_amortir decimal(18,2),
    immo_valeur_fiscale decimal(18,2),
    immo_type_amort nvarchar(5),
    immo_duree int,
    immo_amorti decimal(18,2),
    immo_dern_dot decimal(18,2),
    immo_imputation int,
    immo_taux_tva int,
    immo_fournisseur int,
    immo_code_ana nvarchar(20),
    immo_reference nvarchar(30),
    immo_date_cession datetime,
    immo_valeur_cession_ht decimal(18,2),
    immo_exo_cpt int,
    PRIMARY KEY (immo_id)
);
GO

CREATE TABLE [dbo].[famille_immo] (
    fam_immo_id int NOT NULL,
    fam_immo_libelle_immo nvarchar(100),
    fam_immo_type_amort nvarchar(5),
    fam_immo_duree_an int,
    fam_immo_duree_mois int,
    fam_immo_imputation int,
    PRIMARY KEY (fam_immo_id)
);
GO

-- gs_id is computed by the code (max + 1).
CREATE TABLE [dbo].[guide_saisie] (
    gs_id int NOT NULL,
    gs_libelle nvarchar(100),
    gs_periode int NOT NULL DEFAULT (0),
    gs_rappel int NOT NULL DEFAULT (0),
    gs_jour int NOT NULL DEFAULT (0),
    gs_ordre int,
    PRIMARY KEY (gs_id)
);
GO

CREATE TABLE [dbo].[elem_guide] (
    eg_guide int NOT NULL,
    eg_num_ligne int NOT NULL,
    eg_journal nvarchar(5),
    eg_cpt_code nvarchar(5),
    eg_cpt_val int,
    eg_lib_code nvarchar(5),
    eg_lib_lig int,
    eg_lib_val nvarchar(100),
    eg_ref_code nvarchar(5),
    eg_ref_lig int,
    eg_ref_val nvarchar(30),
    eg_mt_cod nvarchar(5),
    eg_mt_regle nvarchar(100),
    eg_mt_val decimal(18,2),
    eg_deb_cred nvarchar(1),
    eg_cli_val int,
    PRIMARY KEY (eg_guide, eg_num_ligne)
);
GO

CREATE TABLE [dbo].[guide_saisie_banque] (
    gsb_id int NOT NULL,
    gsb_banque int,
    gsb_compte int,
    gsb_col_date int,
    gsb_col_libelle int,
    gsb_col_debit int,
    gsb_col_credit int,
    gsb_col_detail int,
    PRIMARY KEY (gsb_id)
);
GO

CREATE TABLE [dbo].[elem_guide_banque] (
    ebg_guide int NOT NULL,
    ebg_ligne int NOT NULL,
    ebg_libelle nvarchar(100),
    ebg_contrepartie int,
    ebg_action nvarchar(10),
    PRIMARY KEY (ebg_guide, ebg_ligne)
);
GO

CREATE TABLE [dbo].[banque_societe] (
    bs_id int NOT NULL,
    bs_nom nvarchar(50),
    bs_agence nvarchar(50),
    bs_code_banque nvarchar(50),
    bs_code_guichet nvarchar(50),
    bs_compte nvarchar(50),
    bs_cle_rib nvarchar(50),
    bs_poste int,
    bs_journal nvarchar(50),
    bs_fac nvarchar(50),
    bs_paye nvarchar(50),
    bs_afacturage nvarchar(50),
    bs_code_iban nvarchar(50),
    bs_bic nvarchar(50),
    bs_nom_complet nvarchar(50),
    PRIMARY KEY (bs_id)
);
GO

CREATE TABLE [dbo].[mappage_compta] (
    mc_poste_local int NOT NULL,
    mc_poste_serveur int,
    mc_libelle_serveur nvarchar(100),
    PRIMARY KEY (mc_poste_local)
);
GO

CREATE TABLE [dbo].[personne] (
    pers_id int NOT NULL,
    pers_nom nvarchar(100),
    pers_prenom nvarchar(100),
    pers_civ nvarchar(100),
    pers_tel nvarchar(100),
    pers_gsm nvarchar(100),
    pers_fax nvarchar(100),
    pers_email nvarchar(100),
    pers_adr1 nvarchar(100),
    pers_adr2 nvarchar(100),
    pers_cpost int,
    pers_bdis nvarchar(100),
    pers_pays nvarchar(100),
    pers_date_naiss datetime,
    pers_lieu_naiss nvarchar(100),
    pers_effacer nvarchar(100),
    pers_refus nvarchar(100),
    PRIMARY KEY (pers_id)
);
GO

CREATE TABLE [dbo].[client_credit] (
    cc_id int NOT NULL,
    cc_pers int,
    cc_poste int,
    cc_actif nvarchar(1),
    PRIMARY KEY (cc_id)
);
GO

CREATE TABLE [dbo].[fournisseur] (
    fourn_id int NOT NULL,
    fourn_pers int,
    fourn_poste int,
    fourn_echeance int,
    fourn_mode_regl nvarchar(10),
    fourn_actif nvarchar(1),
    PRIMARY KEY (fourn_id)
);
GO

CREATE TABLE [dbo].[caisse] (
    cais_id int NOT NULL,
    cais_fin datetime,
    cais_arrete nvarchar(1),
    cais_date_cloture datetime,
    cais_util_clot int,
    PRIMARY KEY (cais_id)
);
GO

CREATE TABLE [dbo].[sous_caisse] (
    sc_caisse int NOT NULL,
    sc_id int NOT NULL,
    sc_util int,
    sc_hdeb datetime,
    sc_libelle nvarchar(50),
    sc_num_impression int,
    sc_controle nvarchar(1),
    sc_majo nvarchar(1),
    sc_fond decimal(18,2),
    sc_difference decimal(18,2),
    PRIMARY KEY (sc_caisse, sc_id)
);
GO

-- mc_mode_p is text (mode ids or letters), joined with convert(varchar, mr_id).
CREATE TABLE [dbo].[mvt_caisse] (
    mc_id bigint IDENTITY(1,1) NOT NULL,
    mc_caisse int,
    mc_sous_caisse int,
    mc_date_mvt datetime,
    mc_util int,
    mc_libelle nvarchar(100),
    mc_client int,
    mc_montant decimal(18,2),
    mc_mode_p nvarchar(5),
    mc_ref int,
    mc_code nvarchar(1),
    mc_imput_cpt nvarchar(10),
    mc_transf nvarchar(1),
    mc_poste int,
    mc_agence int,
    mc_id_seq bigint,
    mc_signature nvarchar(500),
    PRIMARY KEY (mc_id)
);
GO

CREATE TABLE [dbo].[mode_reglement] (
    mr_id int NOT NULL,
    mr_libelle nvarchar(30),
    mr_poste int,
    mr_code_tpe nvarchar(10),
    mr_inactif nvarchar(1),
    mr_ordre int,
    mr_niveau int,
    PRIMARY KEY (mr_id)
);
GO

-- regl_id is a surrogate key the code never names.
CREATE TABLE [dbo].[reglement] (
    regl_id bigint IDENTITY(1,1) NOT NULL,
    regl_caisse int,
    regl_sous_caisse int,
    regl_mode int,
    regl_date datetime,
    regl_montant decimal(18,2),
    regl_rendu decimal(18,2),
    regl_fac int,
    regl_cli int,
    regl_util int,
    regl_ordre int,
    regl_ticket bigint,
    regl_type nvarchar(10),
    regl_qte int,
    regl_agence int,
    regl_id_seq bigint,
    regl_signature nvarchar(500),
    regl_poste int,
    regl_immediat nvarchar(1),
    PRIMARY KEY (regl_id)
);
GO

CREATE TABLE [dbo].[vente] (
    v_id bigint IDENTITY(1,1) NOT NULL,
    v_caisse int,
    v_sous_caisse smallint,
    v_date datetime,
    v_art int,
    v_ref smallint,
    v_libelle nvarchar(100),
    v_divers nvarchar(60),
    v_famille smallint,
    v_qte decimal(18,3),
    v_pruht decimal(18,4),
    v_ht decimal(18,2),
    v_tva decimal(18,2),
    v_remise decimal(18,2),
    v_ctva tinyint,
    v_modp smallint,
    v_bl int,
    v_fac int,
    v_util smallint,
    v_transf nvarchar(1),
    v_poste tinyint,
    v_imput int,
    v_id_seq bigint,
    v_signature nvarchar(500),
    v_origine_donnees nvarchar(5),
    v_ticket bigint,
    v_agence tinyint,
    PRIMARY KEY (v_id)
);
GO

CREATE TABLE [dbo].[ticket] (
    t_numero bigint NOT NULL,
    t_nb_imp int,
    t_code_vendeur int,
    t_code_operateur int,
    t_code_caisse int,
    t_agence int,
    t_nb_client int,
    t_horodatage datetime,
    t_type_operation nvarchar(20),
    t_type_doc nvarchar(20),
    t_nb_lignes int,
    t_signature nvarchar(500),
    t_1ere_sign bit,
    t_caisse int,
    t_sous_caisse int,
    PRIMARY KEY (t_numero)
);
GO

CREATE TABLE [dbo].[duplicata_ticket] (
    dt_id int IDENTITY(1,1) NOT NULL,
    dt_date datetime,
    dt_num_impression int,
    dt_nb_lignes int,
    dt_no_ticket bigint,
    dt_utilisateur int,
    dt_1ere_sign bit,
    dt_signature nvarchar(500),
    PRIMARY KEY (dt_id)
);
GO

CREATE TABLE [dbo].[total_encaissement] (
    te_numero bigint NOT NULL,
    te_num_ligne int NOT NULL,
    te_total_ht decimal(18,2),
    te_code_tva int,
    te_taux_tva decimal(5,2),
    te_montant_tva decimal(18,2),
    te_total_ttc decimal(18,2),
    PRIMARY KEY (te_numero, te_num_ligne)
);
GO

CREATE TABLE [dbo].[montant_total_encaissement] (
    mte_numero bigint NOT NULL,
    mte_total_ht decimal(18,2),
    mte_total_ttc decimal(18,2),
    PRIMARY KEY (mte_numero)
);
GO

CREATE TABLE [dbo].[commentaire_ticket] (
    ct_id int IDENTITY(1,1) NOT NULL,
    ct_numero bigint,
    ct_numero_annul bigint,
    ct_commentaire nvarchar(200),
    PRIMARY KEY (ct_id)
);
GO

CREATE TABLE [dbo].[facture_vente] (
    fv_id int NOT NULL,
    fv_date datetime,
    fv_cli int,
    fv_fac_num int,
    fv_util int,
    fv_date_valid datetime,
    fv_type nvarchar(5),
    fv_poste int,
    fv_stock int,
    fv_vendeur int,
    fv_ref_bl nvarchar(30),
    fv_escompte decimal(18,2),
    fv_num_imp int,
    fv_signature nvarchar(500),
    fv_agence int,
    fv_1ere_sign bit,
    PRIMARY KEY (fv_id)
);
GO

CREATE TABLE [dbo].[bon_liv_vente] (
    blv_id int NOT NULL,
    blv_date datetime,
    blv_cli int,
    blv_fac int,
    blv_util int,
    blv_date_valid datetime,
    blv_type nvarchar(5),
    blv_poste int,
    blv_stock int,
    blv_vendeur int,
    blv_ref_bon nvarchar(30),
    PRIMARY KEY (blv_id)
);
GO

CREATE TABLE [dbo].[commentaire_fac] (
    com_fac int NOT NULL,
    com_ligne int NOT NULL,
    com_comm nvarchar(100),
    PRIMARY KEY (com_fac, com_ligne)
);
GO

CREATE TABLE [dbo].[fac_info_cli] (
    fic_fac int NOT NULL,
    fic_nom nvarchar(50),
    fic_adr1 nvarchar(50),
    fic_adr2 nvarchar(50),
    PRIMARY KEY (fic_fac)
);
GO

-- One row per invoice and VAT rate.
CREATE TABLE [dbo].[escompte_facture] (
    ef_fac int NOT NULL,
    ef_taux int NOT NULL,
    ef_escompte decimal(18,2),
    ef_tva decimal(18,2),
    PRIMARY KEY (ef_fac, ef_taux)
);
GO

CREATE TABLE [dbo].[devis] (
    dev_id int NOT NULL,
    dev_bl int,
    dev_fac int,
    PRIMARY KEY (dev_id)
);
GO

CREATE TABLE [dbo].[accompte_client] (
    ac_id int IDENTITY(1,1) NOT NULL,
    ac_client int,
    ac_bc int,
    ac_fac int,
    ac_date datetime,
    ac_montant decimal(18,2),
    ac_mode int,
    ac_id_reglement bigint,
    PRIMARY KEY (ac_id)
);
GO

CREATE TABLE [dbo].[cheque_encaiss] (
    ch_id int NOT NULL,
    ch_date datetime,
    ch_montant decimal(18,2),
    ch_date_echeance datetime,
    ch_client int,
    ch_nom nvarchar(20),
    ch_banque nvarchar(30),
    ch_num_cheq nvarchar(20),
    ch_encaiss nvarchar(1),
    ch_traite nvarchar(1),
    ch_caisse int,
    ch_sous_caisse int,
    ch_facture int,
    ch_ordre int,
    ch_a_echanger nvarchar(1),
    ch_agence int,
    PRIMARY KEY (ch_id)
);
GO

CREATE TABLE [dbo].[cheque_cadeau] (
    kdo_id int NOT NULL,
    kdo_caisse_retour int,
    kdo_sous_caisse_retour int,
    kdo_soc_retour smallint,
    kdo_ticket_retour bigint,
    PRIMARY KEY (kdo_id)
);
GO

CREATE TABLE [dbo].[reservation_client] (
    res_id int NOT NULL,
    res_caisse_retour int,
    res_sous_caisse_retour int,
    res_clos nvarchar(1),
    PRIMARY KEY (res_id)
);
GO

CREATE TABLE [dbo].[remarque_vente] (
    rv_id int IDENTITY(1,1) NOT NULL,
    rv_date datetime,
    rv_remarque nvarchar(200),
    rv_caisse int,
    rv_sous_caisse int,
    rv_ticket bigint,
    PRIMARY KEY (rv_id)
);
GO

CREATE TABLE [dbo].[probleme_date] (
    pd_id int IDENTITY(1,1) NOT NULL,
    pd_date datetime,
    pd_poste int,
    pd_util int,
    pd_date_max_poste datetime,
    PRIMARY KEY (pd_id)
);
GO

CREATE TABLE [dbo].[vente_ardp] (
    va_id int IDENTITY(1,1) NOT NULL,
    va_art int,
    va_date datetime,
    va_caisse int,
    va_qte decimal(18,3),
    va_poste int,
    va_num int,
    PRIMARY KEY (va_id)
);
GO

CREATE TABLE [dbo].[vente_date_limite] (
    vdl_id int IDENTITY(1,1) NOT NULL,
    vdl_id_seq bigint,
    vdl_art int,
    vdl_qte decimal(18,3),
    vdl_date datetime,
    PRIMARY KEY (vdl_id)
);
GO

CREATE TABLE [dbo].[vente_vendeur] (
    vv_id int IDENTITY(1,1) NOT NULL,
    vv_art int,
    vv_vendeur int,
    vv_date datetime,
    vv_transf nvarchar(1),
    vv_qte decimal(18,3),
    vv_caisse int,
    PRIMARY KEY (vv_id)
);
GO

CREATE TABLE [dbo].[vente_pompe_vendeur] (
    vpv_id int IDENTITY(1,1) NOT NULL,
    vpv_date datetime,
    vpv_pompiste int,
    vpv_pompe int,
    PRIMARY KEY (vpv_id)
);
GO

-- vsf_id is computed by the code (max + 1).
CREATE TABLE [dbo].[vente_stock_fac] (
    vsf_id bigint NOT NULL,
    vsf_caisse int,
    vsf_fac int,
    vsf_ref int,
    vsf_art int,
    vsf_qte decimal(18,3),
    vsf_stock int,
    vsf_code_liv int,
    vsf_livre nvarchar(1),
    vsf_traite nvarchar(1),
    vsf_date_traite datetime,
    PRIMARY KEY (vsf_id)
);
GO

CREATE TABLE [dbo].[info_conso] (
    ic_id int IDENTITY(1,1) NOT NULL,
    ic_num_veh int,
    ic_date datetime,
    ic_km int,
    ic_litrage decimal(18,3),
    ic_art int,
    PRIMARY KEY (ic_id)
);
GO

CREATE TABLE [dbo].[registre_carb] (
    reg_id int IDENTITY(1,1) NOT NULL,
    reg_carb int,
    reg_date datetime,
    reg_client int,
    reg_conteneur nvarchar(30),
    reg_qte decimal(18,3),
    reg_montant decimal(18,2),
    reg_nom nvarchar(50),
    reg_ad1 nvarchar(50),
    reg_ad2 nvarchar(50),
    reg_caisse int,
    PRIMARY KEY (reg_id)
);
GO

CREATE TABLE [dbo].[transaction_tag_tamoil] (
    ttt_id int IDENTITY(1,1) NOT NULL,
    ttt_caisse_bralezo_id int,
    ttt_date datetime,
    ttt_solde_restant decimal(18,2),
    ttt_date_heure_geti datetime,
    ttt_tag_id nvarchar(50),
    ttt_agent_id nvarchar(50),
    ttt_caisse_id nvarchar(50),
    ttt_code_rep nvarchar(50),
    ttt_message_rep nvarchar(200),
    ttt_term_id nvarchar(50),
    ttt_trx_id nvarchar(50),
    ttt_station_id nvarchar(50),
    ttt_ticket_id nvarchar(50),
    ttt_nom_cli nvarchar(100),
    PRIMARY KEY (ttt_id)
);
GO

CREATE TABLE [dbo].[carte_station] (
    cs_code nvarchar(30) NOT NULL,
    cs_personne int,
    cs_caisse_sortie int,
    cs_sous_caisse_sortie int,
    cs_agent_sortie int,
    PRIMARY KEY (cs_code)
);
GO

CREATE TABLE [dbo].[reglement_carte] (
    rc_id int IDENTITY(1,1) NOT NULL,
    rc_caisse int,
    rc_sous_caisse int,
    rc_date datetime,
    rc_code nvarchar(30),
    rc_commande int,
    rc_agent int,
    rc_montant_vente decimal(18,2),
    rc_mode_compl int,
    PRIMARY KEY (rc_id)
);
GO

CREATE TABLE [dbo].[commande_menu] (
    com_id int NOT NULL,
    com_nom nvarchar(50),
    com_date datetime,
    com_caisse int,
    com_sous_caisse int,
    com_num int,
    com_table int,
    com_couverts int,
    PRIMARY KEY (com_id)
);
GO

CREATE TABLE [dbo].[commande_menu_menu] (
    comm_commande int NOT NULL,
    comm_menu int,
    comm_prix decimal(18,2),
    comm_ordre int NOT NULL,
    PRIMARY KEY (comm_commande, comm_ordre)
);
GO

CREATE TABLE [dbo].[commande_menu_menu_article] (
    cmma_id int IDENTITY(1,1) NOT NULL,
    cmma_commande int,
    cmma_menu int,
    cmma_ordre_commande int,
    cmma_rubrique int,
    cmma_article int,
    cmma_commentaire nvarchar(100),
    PRIMARY KEY (cmma_id)
);
GO

CREATE TABLE [dbo].[indice_carburant] (
    ic_caisse int NOT NULL,
    ic_article int NOT NULL,
    ic_index1 decimal(18,3),
    ic_index2 decimal(18,3),
    ic_nb int,
    PRIMARY KEY (ic_caisse, ic_article)
);
GO

CREATE TABLE [dbo].[indice_carburant_sous_caisse] (
    icsc_caisse int NOT NULL,
    icsc_sous_caisse int NOT NULL,
    icsc_article int NOT NULL,
    icsc_index1 decimal(18,3),
    icsc_index2 decimal(18,3),
    icsc_nb int,
    icsc_volume_saisi decimal(18,3),
    PRIMARY KEY (icsc_caisse, icsc_sous_caisse, icsc_article)
);
GO

CREATE TABLE [dbo].[cuve] (
    cuv_id int IDENTITY(1,1) NOT NULL,
    cuv_carburant int,
    cuv_controle_vente nvarchar(1),
    PRIMARY KEY (cuv_id)
);
GO

CREATE TABLE [dbo].[remise_en_cuve] (
    rec_id int IDENTITY(1,1) NOT NULL,
    rec_caisse int,
    rec_sous_caisse int,
    rec_carb int,
    rec_qte decimal(18,3),
    PRIMARY KEY (rec_id)
);
GO

-- art_id is computed by the code (max + 1).
CREATE TABLE [dbo].[article] (
    art_id int NOT NULL,
    art_libelle nvarchar(100),
    art_famille int,
    art_conditionnement int,
    art_capacite decimal(18,3),
    art_unite nvarchar(10),
    art_rayon int,
    art_puaht decimal(18,4),
    art_pruht decimal(18,4),
    art_puvttc decimal(18,2),
    art_tva int,
    art_code_gestion nvarchar(1),
    art_valorisation_stock nvarchar(5),
    art_stock_min int,
    art_unite_commande int,
    art_date_creation datetime,
    art_util int,
    art_edition nvarchar(5),
    art_actif nvarchar(1),
    art_controler nvarchar(1),
    art_majoration decimal(18,4),
    art_promo decimal(18,2),
    art_type nvarchar(1),
    art_fournisseur int,
    art_coeff_port decimal(18,4),
    art_valeur_stk decimal(18,2),
    art_ecotaxe decimal(18,2),
    art_ref_fourn nvarchar(30),
    PRIMARY KEY (art_id)
);
GO

CREATE TABLE [dbo].[famille] (
    fam_id int NOT NULL,
    fam_libelle nvarchar(50),
    fam_groupe int,
    fam_poste_produit int,
    fam_poste_charge int,
    fam_stat nvarchar(50),
    fam_compte_societe nvarchar(50),
    fam_majoration_pourc decimal(18,4),
    fam_majoration_unitaire decimal(18,4),
    fam_commission_vendeur decimal(18,4),
    fam_remise_caisse int,
    fam_commission_pet decimal(18,4),
    fam_releve_pet nvarchar(50),
    fam_remise_possible nvarchar(50),
    fam_actif nvarchar(50),
    fam_tva_defaut int,
    PRIMARY KEY (fam_id)
);
GO

CREATE TABLE [dbo].[conditionnement] (
    cond_id int NOT NULL,
    cond_libelle nvarchar(30),
    PRIMARY KEY (cond_id)
);
GO

CREATE TABLE [dbo].[ref_article] (
    ra_art int NOT NULL,
    ra_id int NOT NULL,
    ra_ref nvarchar(30),
    PRIMARY KEY (ra_art, ra_id)
);
GO

CREATE TABLE [dbo].[stock] (
    stk_id int NOT NULL,
    stk_libelle nvarchar(30),
    stk_ordre int,
    PRIMARY KEY (stk_id)
);
GO

CREATE TABLE [dbo].[stock_article] (
    sa_id int IDENTITY(1,1) NOT NULL,
    sa_stock int,
    sa_art int,
    sa_ref int,
    sa_qte decimal(18,3),
    sa_date_control datetime,
    sa_dernier_mvt datetime,
    sa_mini int,
    PRIMARY KEY (sa_id)
);
GO

CREATE TABLE [dbo].[position_stock] (
    ps_id int IDENTITY(1,1) NOT NULL,
    ps_art int,
    ps_stock int,
    ps_date datetime,
    ps_qte decimal(18,3),
    ps_valeur decimal(18,2),
    PRIMARY KEY (ps_id)
);
GO

CREATE TABLE [dbo].[prix_vente] (
    pv_art int NOT NULL,
    pv_date_application datetime NOT NULL,
    pv_date_fin datetime,
    pv_ttc decimal(18,2),
    pv_paht decimal(18,4),
    PRIMARY KEY (pv_art, pv_date_application)
);
GO

CREATE TABLE [dbo].[elem_lot] (
    el_lot int NOT NULL,
    el_art int NOT NULL,
    el_qte decimal(18,3),
    el_prix_ttc decimal(18,2),
    el_famille int,
    el_affiche_tiket nvarchar(1),
    PRIMARY KEY (el_lot, el_art)
);
GO

CREATE TABLE [dbo].[createur_article] (
    ca_article int NOT NULL,
    ca_util int,
    PRIMARY KEY (ca_article)
);
GO

CREATE TABLE [dbo].[stock_manuel] (
    sm_id int NOT NULL,
    sm_ref_stk int,
    sm_agence int,
    PRIMARY KEY (sm_id)
);
GO

CREATE TABLE [dbo].[stock_manuel_article] (
    sma_stk int NOT NULL,
    sma_art int NOT NULL,
    sma_qte decimal(18,3),
    sma_util int,
    PRIMARY KEY (sma_stk, sma_art)
);
GO

-- fa_id is computed by the code (max + 1).
CREATE TABLE [dbo].[facture_achat] (
    fa_id int NOT NULL,
    fa_fournisseur int,
    fa_date_facture datetime,
    fa_date_saisie datetime,
    fa_total_ht decimal(18,2),
    fa_total_tva decimal(18,2),
    fa_doc nvarchar(1),
    fa_util int,
    fa_ref_fac nvarchar(30),
    fa_enregistrement int,
    fa_stock int,
    fa_tva nvarchar(5),
    PRIMARY KEY (fa_id)
);
GO

CREATE TABLE [dbo].[elem_achat] (
    ea_fac int NOT NULL,
    ea_ligne int NOT NULL,
    ea_qte decimal(18,3),
    ea_ht decimal(18,2),
    ea_tva decimal(18,2),
    ea_art int,
    ea_ref int,
    ea_ecotaxe decimal(18,2),
    ea_colis nvarchar(10),
    PRIMARY KEY (ea_fac, ea_ligne)
);
GO

-- bl_id is computed by the code (max + 1).
CREATE TABLE [dbo].[bon_livraison] (
    bl_id int NOT NULL,
    bl_fournisseur int,
    bl_date_bon datetime,
    bl_date_saisie datetime,
    bl_total_ht decimal(18,2),
    bl_total_tva decimal(18,2),
    bl_util int,
    bl_ref_bon nvarchar(30),
    bl_fac int,
    bl_saisi nvarchar(1),
    bl_stock int,
    PRIMARY KEY (bl_id)
);
GO

CREATE TABLE [dbo].[elem_bon] (
    eb_bon int NOT NULL,
    eb_ligne int NOT NULL,
    eb_qte decimal(18,3),
    eb_ht decimal(18,2),
    eb_tva decimal(18,2),
    eb_art int,
    eb_ref int,
    eb_ecotaxe decimal(18,2),
    eb_colis nvarchar(10),
    PRIMARY KEY (eb_bon, eb_ligne)
);
GO

CREATE TABLE [dbo].[client_fidele] (
    cf_pers int NOT NULL,
    cf_points int,
    cf_cumul_points int,
    cf_1ere_vente datetime,
    cf_date_raz datetime,
    PRIMARY KEY (cf_pers)
);
GO

CREATE TABLE [dbo].[points_fidelite] (
    pf_id int IDENTITY(1,1) NOT NULL,
    pf_client int,
    pf_date datetime,
    pf_points int,
    pf_agent int,
    pf_caisse int,
    pf_sous_caisse int,
    pf_raison nvarchar(30),
    pf_perime datetime,
    PRIMARY KEY (pf_id)
);
GO

CREATE TABLE [dbo].[cadeau_client_fidel] (
    ccf_id int IDENTITY(1,1) NOT NULL,
    ccf_client int,
    ccf_art int,
    ccf_date datetime,
    ccf_points int,
    ccf_agent int,
    ccf_caisse int,
    ccf_sous_caisse int,
    PRIMARY KEY (ccf_id)
);
GO

CREATE TABLE [dbo].[param_points_fidele] (
    ppf_ajout_points_creation int,
    ppf_double_point_mardi nvarchar(50),
    ppf_min_points_remise int,
    ppf_1point_egal_euro decimal(18,4),
    ppf_pourc_remise_max int,
    ppf_remise_sup_solde int,
    ppf_art_activation_carte int,
    ppf_delai_peremption_points_mois int,
    ppf_delai_peremption_bon_jours int,
    ppf_alerte_fin_points_jours int,
    ppf_bon_pour_reduction nvarchar(50),
    ppf_libelle_point nvarchar(50),
    ppf_points_util_apres_jours int,
    ppf_points_si_sup_montant nvarchar(50),
    ppf_id int NOT NULL,
    ppf_raz_date_1ere_vente nvarchar(50),
    ppf_famille_cadeau int,
    PRIMARY KEY (ppf_id)
);
GO

CREATE TABLE [dbo].[famille_points] (
    fp_famille int NOT NULL,
    PRIMARY KEY (fp_famille)
);
GO

CREATE TABLE [dbo].[points_fidelite_famille] (
    pff_fam int NOT NULL,
    pff_points decimal(18,4),
    PRIMARY KEY (pff_fam)
);
GO

CREATE TABLE [dbo].[points_pourc_remise] (
    ppr_points int NOT NULL,
    ppr_pourc_remise int,
    PRIMARY KEY (ppr_points)
);
GO

CREATE TABLE [dbo].[seuil_ajout_points] (
    sap_seuil int NOT NULL,
    sap_points int,
    PRIMARY KEY (sap_seuil)
);
GO

-- EcritureComptable.cs disables and enables this trigger around the renumbering of validated
-- entries, so it must exist. Its real body is not in the code; this one does nothing.
CREATE TRIGGER [dbo].[trig_ecriture_comptable_updated] ON [dbo].[ecriture_comptable] AFTER UPDATE AS
BEGIN
    UPDATE util_cour SET uc_id = uc_id WHERE 1 = 0
END
GO

-- The single row that DataService updates before every write.
INSERT INTO util_cour (uc_id) VALUES (NULL);
GO
