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
