-- STAND-IN DATA (stubs/): rows that the business's other programs (the till and back-office
-- software) normally write, and that the site needs before anyone can sign in. Not part of the
-- shipped schema (db/schema.sql). Run once on an empty database created from db/schema.sql.
--
-- Sign-in: login "demo", password "demo", key file stubs/SqlServer/demo_key.txt.
--   utilisateur.util_pass = Constantes.Coder_mdp("demo") = 'rqjjyyptsr' (computed by running that
--   method; it lower-cases the password, and any password longer than 10 characters encodes to ''
--   and can never sign in).
--   utilisateur_siteweb.util_cle must equal the WHOLE content of the key file (Login.razor.cs
--   reads it with ReadToEndAsync and compares with ==), so demo_key.txt has no trailing newline.
-- Rights: util_niveau 0 = Constantes.UTILISATEUR_ROLE.ADMIN (role claim "ADMIN"). No util_acces
--   row and no droit_util_compta rows: AccesRequirementHandler treats a missing util_acces row as
--   "no restriction", and the chart-of-accounts dialogs only filter when droit_util_compta has rows.
-- util_cour: its single row is created by db/schema.sql, not here.

INSERT INTO societe (soc_id, soc_nom_courant, soc_raison_sociale, soc_forme_juridique, soc_adresse1, soc_cpost, soc_bdis, soc_tel, soc_email, soc_siret, soc_date_creation, soc_type_societe, soc_ajoute_0_fac_achat)
VALUES (1, 'STATION DEMO', 'STATION DEMO SARL', 'SARL', '1 ROUTE DE LA DEMO', 97400, 'SAINT-DENIS', '0262000000', 'contact@station-demo.local', '00000000000000', '2020-01-01T00:00:00', 'station', 'N');
GO

INSERT INTO utilisateur (util_id, util_login, util_pass, util_niveau, util_token, util_coul2)
VALUES (1, 'demo', 'rqjjyyptsr', 0, NULL, NULL);
GO

INSERT INTO utilisateur_siteweb (util_site_id, util_coul2, util_coul2_texte, util_cle)
VALUES (1, NULL, NULL, '42cbd3aa11942a3e16f10fbd72644043');
GO

-- Read by MainLayout right after sign-in (Parametrage.RecupParametrage); several pages
-- dereference it and call ToUpper() on param_option_prorata_tva and param_sans_report.
INSERT INTO parametrage (param_id, param_date_application, param_agence, param_soc, param_util, param_caisse, param_sous_caisse, param_compta, param_option_prorata_tva, param_sans_report)
VALUES (1, '2026-01-01T00:00:00', 1, 1, 1, 'O', 'O', 'O', 'N', 'N');
GO

-- SMTP settings read by EmailService (first row): the local test server (python3 -m aiosmtpd)
-- on 127.0.0.1:2525; the code always sets EnableSsl, so the server must offer STARTTLS.
INSERT INTO infos_mail (if_adresse, if_smtp, if_port, if_mdp, if_ssl, if_copie_cachee)
VALUES ('site@station-demo.local', '127.0.0.1', '2525', 'demo', 'O', 0);
GO

-- The company's accounting as its accounting software keeps it, before the site is used: the
-- site reads journals and accounts but expects them to exist (JournalComptable.RecupJournalCompta
-- and PlanComptable.RecupererPlanComptableStatic give null on an empty table, and the journal and
-- chart-of-accounts dialogs cannot add a row then). Journal codes are two letters (the entry page
-- flags longer ones); AC, FG, VE, CA and TV are the codes the code writes or looks up.
INSERT INTO journal_comptable (jc_code, jc_intitule, jc_actif) VALUES
('AC', 'ACHATS', 'O'), ('BQ', 'BANQUE', 'O'), ('CA', 'CAISSE', 'O'), ('FG', 'FRAIS GENERAUX', 'O'),
('OD', 'OPERATIONS DIVERSES', 'O'), ('TV', 'TVA', 'O'), ('VE', 'VENTES', 'O');
GO

-- A plain chart of accounts (PCG, eight digits, 10000000 to 89000000 as CustomValidationPoste
-- wants): suppliers 401xxxxx (the supplier lists take 40100000-40199999), the collective client
-- account 41010000 (Parametrage.Poste_client_centralisateur without a param_divers row), the VAT
-- accounts the purchase, fixed-asset and VAT-return code writes (the PRORATA ones for a station, which
-- always applies the VAT prorata), the bank of banque_societe.
INSERT INTO plan_comptable (pc_poste, pc_intitule, pc_actif) VALUES
(21540000, 'MATERIEL INDUSTRIEL', 'O'), (21830000, 'MATERIEL DE BUREAU ET INFORMATIQUE', 'O'),
(28154000, 'AMORT. MATERIEL INDUSTRIEL', 'O'), (28183000, 'AMORT. MATERIEL DE BUREAU', 'O'),
(40100000, 'FOURNISSEURS', 'O'), (40100001, 'FOURNISSEUR CARBURANT', 'O'), (40100002, 'FOURNISSEUR EQUIPEMENT', 'O'),
(41010000, 'CLIENTS', 'O'), (41030000, 'CLIENTS COMPTANT', 'O'),
(44551000, 'TVA A DECAISSER', 'O'), (44562000, 'TVA SUR IMMOBILISATIONS', 'O'), (44562100, 'TVA SUR IMMOBILISATIONS PRORATA', 'O'),
(44566000, 'TVA SUR AUTRES BIENS ET SERVICES', 'O'), (44566200, 'TVA SUR AUTRES BIENS ET SERVICES PRORATA', 'O'), (44567000, 'CREDIT DE TVA A REPORTER', 'O'),
(44571000, 'TVA COLLECTEE', 'O'), (51200000, 'BANQUE DEMO', 'O'), (53000000, 'CAISSE', 'O'),
(58000000, 'VIREMENTS INTERNES', 'O'), (60610000, 'EAU ET ENERGIE', 'O'), (60640000, 'FOURNITURES ADMINISTRATIVES', 'O'),
(60700000, 'ACHATS DE MARCHANDISES', 'O'), (61560000, 'MAINTENANCE', 'O'), (62600000, 'FRAIS POSTAUX ET TELECOMMUNICATIONS', 'O'),
(62700000, 'SERVICES BANCAIRES', 'O'), (70700000, 'VENTES DE MARCHANDISES', 'O');
GO

-- The company's only bank account (journal BQ, account 51200000): with one bank the bank choice
-- of the payment page takes it without asking.
INSERT INTO banque_societe (bs_id, bs_nom, bs_agence, bs_code_banque, bs_code_guichet, bs_compte, bs_cle_rib, bs_poste, bs_journal, bs_code_iban, bs_bic, bs_nom_complet)
VALUES (1, 'BANQUE DEMO', 'SAINT-DENIS', '12345', '00001', '00012345678', '90', 51200000, 'BQ', 'FR7612345000010001234567890', 'DEMOFRPPXXX', 'BANQUE DEMO SAINT-DENIS');
GO

-- VAT rates of La Reunion (code 0 = exempt, as the purchase code reads it) with their VAT-return
-- lines, monthly VAT returns, and fixed-asset families, which the site only reads: a fixed-asset
-- invoice needs a rate and takes its account and duration from its family.
INSERT INTO tva (tva_id, tva_taux, tva_libelle, tva_code_decl) VALUES (0, 0, 'EXO', '05'), (1, 8.5, 'TVA 8,5', '08'), (2, 2.1, 'TVA 2,1', '09');
GO

INSERT INTO periodicite_decl (pd_tva) VALUES ('M');
GO

INSERT INTO famille_immo (fam_immo_id, fam_immo_libelle_immo, fam_immo_type_amort, fam_immo_duree_an, fam_immo_duree_mois, fam_immo_imputation)
VALUES (1, 'MATERIEL INDUSTRIEL', 'L', 5, 0, 21540000), (2, 'MATERIEL INFORMATIQUE', 'L', 3, 0, 21830000);
GO

-- The open financial year (ec_cloture NULL), the calendar year in which the database is made: the
-- site reads it (entry numbers, invoice numbers, the accounting pages) but never writes one.
INSERT INTO exercice_comptable (ec_id, ec_soc, ec_debut, ec_fin)
VALUES (YEAR(GETDATE()), 1, CONVERT(datetime, CONCAT(YEAR(GETDATE()), '0101'), 112), CONVERT(datetime, CONCAT(YEAR(GETDATE()), '1231'), 112));
GO
